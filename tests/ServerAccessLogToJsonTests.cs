/*
 * Tests the server access log converter against temporary folders of log files. Each test writes
 * one or more `.log` files, runs `ConvertData` on the folder, then reads the `Records` array from
 * the JSON written beside each source. The tests check that blank and too-short lines give no
 * record. They also check that the time is written in UTC and that a converted source is deleted
 * and `DeleteFlag.txt` is written. A source whose JSON cannot be written is kept, and later files
 * are still converted.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace DataConverter.Tests
{
    public class ServerAccessLogToJsonTests
    {
        private static string LogLine(string bucket, string time, string requester, string operation, string request, string status, string errorCode)
        {
            // The IP and the other fixed fields fill the positions around the varied ones. The
            // request is quoted because it holds spaces.
            return $"ownerid {bucket} [{time}] 192.0.2.3 {requester} 3E57427F3EXAMPLE {operation} - \"{request}\" {status} {errorCode} 113 - 7 - \"-\" \"S3Console/0.4\" - extra";
        }

        // Converts a fresh folder holding x.log and returns the folder.
        private static string ConvertFolder(params string[] lines)
        {
            var dirPath = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllLines(Path.Combine(dirPath, "x.log"), lines);
            new ServerAccessLogToJson().ConvertData(dirPath);
            return dirPath;
        }

        private static JArray ReadRecords(string jsonPath)
        {
            // `DateParseHandling.None` keeps `eventTime` as the written string. Otherwise Json.NET
            // would turn it into a `DateTime`, and the string cast would reformat it and break the
            // exact compares.
            var reader = new JsonTextReader(new StringReader(File.ReadAllText(jsonPath))) { DateParseHandling = DateParseHandling.None };
            return (JArray)JObject.Load(reader)["Records"];
        }

        [Fact]
        public void ConvertsEachFullLineToARecordAndDeletesTheSource()
        {
            // A culture with another calendar must not change the written time.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            // Of these four lines, only the two full ones should yield records.
            var dirPath = ConvertFolder(
                LogLine("bucket1", "06/Feb/2019:00:00:38 +0000", "alice", "REST.GET.VERSIONING", "GET /bucket1?versioning HTTP/1.1", "200", "-"),
                "",
                "too short line",
                LogLine("bucket2", "06/Feb/2019:08:15:10 -0230", "bob", "REST.GET.OBJECT", "GET /bucket2/key HTTP/1.1", "404", "NoSuchKey"));

            var records = ReadRecords(Path.Combine(dirPath, "x.log.json"));
            Assert.Equal(2, records.Count);
            Assert.Equal("bucket1", (string)records[0]["requestParameters"]["bucketName"]);
            Assert.Equal("alice", (string)records[0]["userIdentity"]["userName"]);
            Assert.Equal("REST.GET.VERSIONING", (string)records[0]["eventName"]);
            Assert.Equal("192.0.2.3", (string)records[0]["sourceIPAddress"]);
            // The `+0000` time comes back unchanged, with a `Z` suffix for UTC.
            Assert.Equal("2019-02-06T00:00:38Z", (string)records[0]["eventTime"]);
            Assert.Equal("GET /bucket1?versioning HTTP/1.1", (string)records[0]["requestParameters"]["requestURI"]);
            Assert.Equal("200", (string)records[0]["requestParameters"]["HTTP status"]);
            Assert.Equal("bucket2", (string)records[1]["requestParameters"]["bucketName"]);
            Assert.Equal("NoSuchKey", (string)records[1]["requestParameters"]["errorCode"]);
            // Local `08:15:10` at `-0230` is `08:15:10` plus 2:30, so `10:45:10` UTC.
            Assert.Equal("2019-02-06T10:45:10Z", (string)records[1]["eventTime"]);
            Assert.False(File.Exists(Path.Combine(dirPath, "x.log")));
            Assert.Equal("Delete", File.ReadAllText(Path.Combine(dirPath, "DeleteFlag.txt")));
        }

        [Fact]
        public void KeepsTheSourceWhenItsJsonCannotBeWrittenAndGoesOn()
        {
            var dirPath = Directory.CreateTempSubdirectory().FullName;
            var line = LogLine("bucket1", "06/Feb/2019:00:00:38 +0000", "alice", "REST.GET.OBJECT", "GET /bucket1/key HTTP/1.1", "200", "-");
            File.WriteAllText(Path.Combine(dirPath, "b.log"), line);
            // A folder named `b.log.json` blocks writing the JSON file for `b.log`.
            Directory.CreateDirectory(Path.Combine(dirPath, "b.log.json"));
            File.WriteAllText(Path.Combine(dirPath, "c.log"), line);

            new ServerAccessLogToJson().ConvertData(dirPath);

            // The failed source stays, and `c.log` after it is still converted.
            Assert.True(File.Exists(Path.Combine(dirPath, "b.log")));
            Assert.Single(ReadRecords(Path.Combine(dirPath, "c.log.json")));
        }

        [Fact]
        public void LeavesAMissingFolderAlone()
        {
            var parentPath = Directory.CreateTempSubdirectory().FullName;
            new ServerAccessLogToJson().ConvertData(Path.Combine(parentPath, "missing"));
            // Nothing may be created under the parent, not even the missing folder itself.
            Assert.Empty(Directory.EnumerateFileSystemEntries(parentPath));
        }

        [Fact]
        public void GivesTheCurrentUtcTimeWhenTheTimeDoesNotParse()
        {
            // The window from one second before the run to just after it bounds the time the
            // converter must have taken.
            var before = DateTime.UtcNow.AddSeconds(-1);
            var dirPath = ConvertFolder(LogLine("bucket1", "not a time", "alice", "REST.GET.OBJECT", "GET /bucket1/key HTTP/1.1", "200", "-"));
            var after = DateTime.UtcNow;

            // `DateTime.Parse` gives local time for a string with an offset, so it is brought back
            // to UTC before comparing.
            var eventTime = DateTime.Parse((string)ReadRecords(Path.Combine(dirPath, "x.log.json"))[0]["eventTime"]).ToUniversalTime();
            Assert.InRange(eventTime, before, after);
        }
    }
}
