/*
 * Reads a base unit's configuration report and returns its serial number mapped to its base
 * channel, plus a "totalUsers" entry when the report parses as JSON. A background task runs the
 * parse, and a continuation returns that task's own result.
 * Parsing also updates two shared static fields: the audio mode and a list of discovery addresses
 * that grows across calls. If the JSON parse throws, a plain text search for quoted values
 * recovers the serial, channel and mode, and the result then has no user total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace GardeLor
{
    class JSON
    {
        /// <summary>
        /// Stays stereo (2) until a report sets waioMode to exactly "mono" (1). Each parse
        /// overwrites it.
        /// </summary>
        public static int AudioMode = MODE_STEREO;
        /// <summary>
        /// Grows across calls without duplicates, and is never cleared here. Only a successful JSON
        /// parse adds to it.
        /// </summary>
        public static List<string> extDnsIps = new List<string>();
        private const int MODE_STEREO = 2;
        private const int MODE_MONO = 1;

        /// <summary>
        /// Parse any JSON string into an object
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static object parseJsonObject(string json)
        {
            // If the JSON reader throws, the input string itself is returned, so callers must
            // check the returned type.
            object jsonParsed = json;
            try
            {
                jsonParsed = JsonConvert.DeserializeObject(json);
            }
            catch (JsonReaderException jre)
            {
                Debug.WriteLine(jre.Message, "JSON PARSING FAILED:");
            }

            return jsonParsed;
        }

        /// <summary>
        /// Parse CYREVIA API JSON and return a 1-2 item dictionary with serial number/base channel and total user count
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static Task<Dictionary<string, int>> getCyreviaJson(string json)
        {
            Task<Dictionary<string, int>> tskCyreviaJson = Task.Factory.StartNew( () =>
            {
                return parseCyreviaJson(json);
            });
            // ContinueWith is given no options, so the continuation runs after the parsing task
            // ends and returns that task's result.
            Task<Dictionary<string, int>> tskCyreviaJsonResult = tskCyreviaJson.ContinueWith((s) =>
            {
                return s.Result;
            });
            return tskCyreviaJsonResult;
        }

        protected static Dictionary<string, int> parseCyreviaJson(string json)
        {
            // Stays null for null input, or when the report has no config or no waioSerialNumber.
            Dictionary<string, int> result = null;

            if (json != null)
            {
                try
                {
                    dynamic jsonParsed = JsonConvert.DeserializeObject(json);

                    // Indexing a missing member of the parsed object gives null, so these checks
                    // pass over absent keys rather than throwing.
                    if (null != jsonParsed.config && null != jsonParsed.config.waioSerialNumber)
                    {
                        // Key == Serial Number, value == CYREVIA base channel
                        string sn = jsonParsed.config.waioSerialNumber;
                        int bc = jsonParsed.config.waioBaseChannel;

                        AudioMode = "mono" == (string)jsonParsed.config.waioMode ? MODE_MONO : MODE_STEREO;

                        result = new Dictionary<string, int>(1);
                        result.Add(sn, bc);
                        int totalUsers = 0;

                        // Reads the user counts under keys "0" to "15" as strings. For example,
                        // {"0":"2","3":"1"} gives 3. A non-numeric count makes int.Parse throw,
                        // which sends the parse to the general fallback. So does a missing
                        // waioUsers object, because indexing a null dynamic value throws.
                        for (int i = 0; i < 0x10; i++)
                        {
                            string key = i.ToString();
                            if (jsonParsed.config.waioUsers[key] != null)
                            {
                                string users = jsonParsed.config.waioUsers[key];
                                totalUsers += int.Parse(users);
                            }
                        }

                        result.Add("totalUsers", totalUsers);

                        if (jsonParsed.config.discoverylist != null)
                        {
                            for (int i = 0; i < jsonParsed.config.discoverylist.Count; i++)
                            {
                                if (jsonParsed.config.discoverylist[i] != null)
                                {
                                    string ip = jsonParsed.config.discoverylist[i];
                                    Debug.WriteLine("Discovery list: ", ip);
                                    lock (extDnsIps)
                                    {
                                        if (!extDnsIps.Contains(ip))
                                        {
                                            extDnsIps.Add(ip);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (JsonReaderException jsone)
                {
                    Debug.Write(jsone);
                    // Fallback: search the raw text for serial, base channel and mode
                    string sn = FindKeyInJson("\"waioSerialNumber\": \"", json);
                    string bc = FindKeyInJson("\"waioBaseChannel\": \"", json);
                    string mode = FindKeyInJson("\"waioMode\": \"", json);
                    AudioMode = (mode != null && "mono" == mode) ? MODE_MONO : MODE_STEREO;
                    int bcInt = -1;
                    try
                    {
                        // TryParse returns false for a null or non-numeric string, so the channel
                        // falls back to -1 rather than throwing.
                        if (!Int32.TryParse(bc, out bcInt))
                        {
                            bcInt = -1;
                        }
                    }
                    catch (Exception eBc)
                    {
                        Debug.WriteLine("Failed to parse base channel: " + eBc.Message, "ERROR");
                    }

                    // Unlike the JSON path, this result has no "totalUsers" entry, and the
                    // discovery list is left unchanged. Without a serial it stays null.
                    if (sn != null)
                    {
                        result = new Dictionary<string, int>(1);
                        result.Add(sn, bcInt);
                    }
                }
                catch (Exception eOther)
                {
                    // Catches errors raised after the JSON is read, such as a bad user count or a
                    // missing waioUsers. It then runs the same text search on the raw report.
                    Debug.Write(eOther);
                    // Fallback to get what we need: serial and base channel
                    string sn = FindKeyInJson("\"waioSerialNumber\": \"", json);
                    string bc = FindKeyInJson("\"waioBaseChannel\": \"", json);
                    string mode = FindKeyInJson("\"waioMode\": \"", json);
                    AudioMode = (mode != null && "mono" == mode) ? MODE_MONO : MODE_STEREO;
                    int bcInt = -1;
                    try
                    {
                        if (!Int32.TryParse(bc, out bcInt))
                        {
                            bcInt = -1;
                        }
                    }
                    catch (Exception eBc)
                    {
                        Debug.WriteLine("Failed to parse base channel: " + eBc.Message, "ERROR");
                    }

                    if (sn != null)
                    {
                        result = new Dictionary<string, int>(1);
                        result.Add(sn, bcInt);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Find value in string
        /// </summary>
        /// <param name="searchString"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        protected static string FindKeyInJson(string searchString, string json)
        {
            string result = null;

            // Only the first match of the search string is used.
            if (json != null && -1 != json.IndexOf(searchString))
            {
                int start = json.IndexOf(searchString) + searchString.Length;
                // The value ends at the next double quote. For "waioBaseChannel": "7", start
                // points at 7, end at the following quote, and the length is 1.
                int end = json.IndexOf("\"", start);
                int length = end - start;
                // An empty value gives length 0, and a missing closing quote gives a negative
                // length. In both cases the result stays null.
                if (length > 0 && length < json.Length)
                {
                    result = json.Substring(start, length);
                }
            }

            return result;
        }

    }
}
