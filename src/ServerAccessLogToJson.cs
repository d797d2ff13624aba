/*
 * Converts each file of space-separated log lines in a directory into a JSON document with a
 * "Records" array, one object per usable line. The public ConvertData walks the directory and
 * passes each file's lines to the private overload. That overload runs ParseEvent on every line
 * and has WriteFields append the resulting object to one shared JTokenWriter. Each converted file
 * is replaced by a sibling with ".json" appended to its full name, and a flag file is then left in
 * the directory.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.IO;
using System.Globalization;

namespace DataConverter
{
    /// <summary>
    /// Implements TextToJson for log lines that hold at least sixteen fields, read by fixed
    /// position.
    /// </summary>
    public class ServerAccessLogToJson : TextToJson
    {
        /// <summary>
        /// Does nothing when the directory is missing. Otherwise files are handled one at a time,
        /// oldest creation time first, and the per-file catch keeps one failing file from stopping
        /// the rest.
        /// </summary>
        public void ConvertData(string dirPath)
        {
            if (Directory.Exists(dirPath))
            {
                var dirInfo = new DirectoryInfo(dirPath);
                var enumerator = from file in dirInfo.EnumerateFiles()
                                 orderby file.CreationTime
                                 select file.FullName;

                foreach (var path in enumerator)
                {
                    try
                    {
                        // An unreadable file falls to the catch and is left in place.
                        var accessLogLines = File.ReadAllLines(path);
                        var stringJson = ConvertData(accessLogLines);
                        var sourceFileInfo = new FileInfo(path);
                        var jsonPath = sourceFileInfo.FullName + ".json";

                        // The JSON is written before the source is deleted, so a failed write
                        // keeps the source, and the empty catch hides the failure.
                        File.WriteAllText(jsonPath, stringJson);
                        File.Delete(path);
                    }
                    catch (Exception)
                    {

                    }
                }

                // The flag is written after the loop whether or not any file converted, and only
                // when it is not already there.
                if (!File.Exists(Path.Combine(dirPath, "DeleteFlag.txt")))
                {
                    File.AppendAllText(Path.Combine(dirPath, "DeleteFlag.txt"), "Delete");
                }
            }
        }

        /// <summary>
        /// Builds {"Records":[...]} on a single writer. WriteFields writes nothing for short lines,
        /// so input with no usable lines yields an empty array.
        /// </summary>
        private string ConvertData(string[] eventLines)
        {
            var jsonWriter = new JTokenWriter();
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("Records");
            jsonWriter.WriteStartArray();
            foreach (var eventLine in eventLines)
            {
                var fields = ParseEvent(eventLine);
                WriteFields(fields, jsonWriter);
            }
            jsonWriter.WriteEndArray();
            jsonWriter.WriteEndObject();

            return jsonWriter.Token.ToString();
        }

        /// <summary>
        /// Splitting on quote and bracket characters makes every odd-indexed piece a quoted or
        /// bracketed value, kept whole even when it holds spaces or is empty. Even-indexed pieces
        /// are split on spaces with empties dropped. For example, a b [x y] c "GET / HTTP/1.1"
        /// gives a, b, x y, c, GET / HTTP/1.1.
        /// </summary>
        private string[] ParseEvent(string text)
        {
            var fields = from element
                             in text.Split('"','[',']').Select((element, index) => index % 2 == 0 ? element.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : new string[] { element })
                         from field in element
                         select field;
            return fields.ToArray();

        }

        void WriteFields(String[] fields, JTokenWriter writer)
        {
            // Lines with fewer than sixteen fields, blank ones included, produce no record, which
            // keeps every index up to 15 in range.
            if (fields.Length > 15)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("eventSource");
                writer.WriteValue("s3.amazonaws.com");
                writer.WritePropertyName("requestParameters");
                writer.WriteStartObject();
                writer.WritePropertyName("bucketName");
                writer.WriteValue(fields[1]);
                writer.WritePropertyName("requestURI");
                writer.WriteValue(fields[8]);
                writer.WritePropertyName("HTTP status");
                writer.WriteValue(fields[9]);
                writer.WritePropertyName("errorCode");
                writer.WriteValue(fields[10]);
                writer.WritePropertyName("Bytes Sent");
                writer.WriteValue(fields[11]);
                writer.WritePropertyName("Object Size");
                writer.WriteValue(fields[12]);
                writer.WritePropertyName("Total Time");
                writer.WriteValue(fields[13]);
                writer.WritePropertyName("Turn-Around Time");
                writer.WriteValue(fields[14]);
                writer.WritePropertyName("Referrer");
                writer.WriteValue(fields[15]);
                writer.WriteEndObject();
                writer.WritePropertyName("resources");
                writer.WriteStartArray();
                writer.WriteStartObject();
                writer.WritePropertyName("type");
                writer.WriteValue("Bucket");
                writer.WriteEndObject();
                writer.WriteEndArray();
                writer.WritePropertyName("userIdentity");
                writer.WriteStartObject();
                writer.WritePropertyName("userName");
                writer.WriteValue(fields[4]);
                writer.WriteEndObject();

                // fields[2] is the bracketed time text. If it does not match the exact pattern,
                // eventTime keeps the current UTC time and the record is still written.
                var dateTimeStr = fields[2];
                var eventTime = DateTime.UtcNow;
                DateTime outputDateTime;
                // When parsing succeeds, AdjustToUniversal uses the parsed offset to convert the
                // time to UTC.
                if (DateTime.TryParseExact(dateTimeStr, "dd/MMM/yyyy:HH:mm:ss zzzzz", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out outputDateTime))
                    eventTime = outputDateTime;
                // A UTC time of 08:00:00 on 1 January 2020 is written as 2020-01-01T08:00:00Z.
                dateTimeStr = eventTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

                writer.WritePropertyName("eventTime");
                writer.WriteValue(dateTimeStr);
                writer.WritePropertyName("eventName");
                writer.WriteValue(fields[6]);
                writer.WritePropertyName("sourceIPAddress");
                writer.WriteValue(fields[3]);
                writer.WriteEndObject();
            }          
        }                
    }

    /// <summary>
    /// Contract for converting the files found under a directory path to JSON.
    /// </summary>
    public interface TextToJson
    {
        void ConvertData(string dirPath);
    }

}
