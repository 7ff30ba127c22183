/*
 * Checks SpeedSample's Mbps arithmetic and its refusal of unusable input, the wording of
 * SpeedResult.SummaryText, and that DataContractJsonSerializer refuses replies missing required
 * members. Read deserializes a UTF-8 JSON string into the given type.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Xunit;

namespace PrilaVia.Tests
{
    public class SpeedSampleAndReplyTests
    {
        static T Read<T>(string json) { using (var s = new MemoryStream(Encoding.UTF8.GetBytes(json))) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s); }

        [Fact]
        public void SpeedSamplesAreJudgedInMbpsAndRefuseEmptySamples()
        {
            // 1250000 bytes is 10000000 bits; over 1000 ms that is 10 Mbps.
            Assert.Equal(10.0, new SpeedSample { Bytes = 1250000, Milliseconds = 1000 }.Mbps);
            // Zero bytes and a NaN duration are both refused with InvalidDataException, not turned
            // into a rate.
            Assert.Throws<InvalidDataException>(() => SpeedSample.Rate(0, 1000));
            Assert.Throws<InvalidDataException>(() => SpeedSample.Rate(1000, double.NaN));
            var result = new SpeedResult { DownloadMbps = 10, DownloadShort = true };
            Assert.Contains("10.0 Mbps", result.SummaryText());
            Assert.Contains("نمونه کوتاه است", result.SummaryText());
            Assert.Contains("اندازه‌گیری نشد", result.SummaryText());
        }

        [Fact]
        public void RepliesWithoutTheirRequiredMembersAreRefused()
        {
            Assert.Equal(2, Read<SpeedReply>("{\"protocol\":2,\"ready\":true}").Protocol);
            // Without protocol the reply is refused, while is_force may be absent and reads as
            // false; a version answer without url is refused too.
            Assert.Throws<SerializationException>(() => Read<SpeedReply>("{\"ready\":true}"));
            var answer = Read<UnifiedVersionResponse>("{\"version\":\"10.9.9.1\",\"url\":\"https://example.invalid/a.msi\"}");
            Assert.False(answer.is_force);
            Assert.Throws<SerializationException>(() => Read<UnifiedVersionResponse>("{\"version\":\"10.9.9.1\"}"));
        }
    }
}
