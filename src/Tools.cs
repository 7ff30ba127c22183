/*
 * Declares two plain data holders. The first is a command's outcome: exit code, captured output
 * and a timeout flag. The second is a log rule pairing a pattern and an optional exclusion pattern
 * with a finding, a solution and a suggested action.
 */
using System;using System.Diagnostics;using System.Globalization;using System.IO;using System.Linq;using System.Runtime.Serialization;using System.Runtime.Serialization.Json;using System.Text;using System.Text.RegularExpressions;using System.Reflection;using System.Threading;using System.Threading.Tasks;
namespace PrilaVia{
internal sealed class CommandResult{public int ExitCode{get;set;}public string Output{get;set;}public bool TimedOut{get;set;}}
internal sealed class LogRule{public string Code{get;set;}public Regex Pattern{get;set;}public string Title{get;set;}public string Finding{get;set;}public string Solution{get;set;}public DiagnosticActionKind ActionKind{get;set;}public string ActionLabel{get;set;}public Regex Exclude{get;set;}public bool ErrorLevelOnly{get;set;}public TimeSpan IgnoreAfterStart{get;set;}}
}
