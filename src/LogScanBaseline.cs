using System;
using System.Collections.Generic;
using System.IO;

namespace PrilaVia
{
    /// <summary>
    /// The log files as they stood at one moment, keyed by full path. Windows paths ignore case.
    /// </summary>
    internal sealed class LogScanBaseline
    {
        public DateTime CapturedAt { get; set; }
        public Dictionary<string, LogFileBaseline> Files { get; private set; }

        public LogScanBaseline()
        {
            Files = new Dictionary<string, LogFileBaseline>(StringComparer.OrdinalIgnoreCase);
        }

        public LogScanBaseline Copy()
        {
            var copy = new LogScanBaseline { CapturedAt = CapturedAt };
            foreach (var item in Files)
                copy.Files[item.Key] = item.Value == null ? null : new LogFileBaseline { Length = item.Value.Length, CreationTime = item.Value.CreationTime, LastWriteTime = item.Value.LastWriteTime };
            return copy;
        }
    }

    internal sealed class LogFileBaseline
    {
        public long Length { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastWriteTime { get; set; }
    }

    /// <summary>
    /// One log file to read and the byte range of it that the scan covers.
    /// </summary>
    internal sealed class LogWorkItem
    {
        public FileInfo File { get; set; }
        public long StartOffset { get; set; }
        public long EndOffset { get; set; }
        public long AvailableBytes { get; set; }
    }
}
