using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using System.Threading.Tasks;
using System.Diagnostics;

namespace GardeLor
{
    class JSON
    {
        /// <summary>
        /// Channel count chosen by the last parse, 2 for stereo and 1 for mono. Every call to
        /// parseCyreviaJson overwrites it, and it stays stereo until a parse runs.
        /// </summary>
        public static int AudioMode = MODE_STEREO;
        private const int MODE_STEREO = 2;
        private const int MODE_MONO = 1;

        /// <summary>
        /// Parses a raw JSON string and return the object hierarchy parsed.
        /// If the JSON is invalid, the failure is logged.
        /// </summary>
        /// <param name="json">JSON string</param>
        /// <returns>
        /// The input string if no object could be parsed.  Otherwise an object tree.
        /// </returns>
        public static object parseJsonObject(string json)
        {
            // On a JsonReaderException the input string itself is returned, so callers must test
            // whether the result is a string before treating it as an object tree. Other
            // exceptions are not caught here.
            object ret = json;
            try
            {
                ret = JsonConvert.DeserializeObject(json);
            }
            catch (JsonReaderException jre)
            {
                Debug.WriteLine( jre.Message, "JSON PARSING FAILED:" );
            }
            return ret;
        }

        /// <summary>
        /// parses CYREVIA JSON returns a task that returns an object that represents the WAIO referred to by the server.
        /// </summary>
        /// <param name="json">raw JSON of CYREVIA server's configuration.</param>
        /// <returns>
        /// "waioSerialNumber": "WAIO0003",
        /// "waioBaseChannel": "0",
        /// "waioMode": "stereo",
        /// </returns>
        public static Task<Dictionary<string, int>> getCyreviaJson(string json)
        {
            // The continuation returns its own task's result, so overlapping calls don't read each
            // other's.
            Task<Dictionary<string, int>> tParseAndCapture = Task.Factory.StartNew(() => parseCyreviaJson(json));
            return tParseAndCapture.ContinueWith((Task<Dictionary<string, int>> t) =>
            {
                return t.Result;
            });
        }

        /// <summary>
        /// Parses CYREVIA JSON returns an association of serial number to channel
        /// </summary>
        /// <param name="json">raw JSON</param>
        /// <returns>
        /// {
        ///     "waioSerialNumber": "WAIO0003",
        ///     "waioBaseChannel": "0",
        ///     "waioMode": "stereo",
        /// }
        /// </returns>
        protected static Dictionary<string, int> parseCyreviaJson(string json )
        {
            // Stays null for null input, or when config or config.waioSerialNumber is absent.
            // Otherwise it holds one entry mapping the serial number to the base channel.
            Dictionary<string, int> ret = null;
            if (null != json)
            {
                try
                {
                    dynamic cyreviaObject = JsonConvert.DeserializeObject(json);

                    if (null != cyreviaObject.config && null != cyreviaObject.config.waioSerialNumber)
                    {
                        string serialNumber = cyreviaObject.config.waioSerialNumber;
                        // A quoted value such as "0" is converted to int through the dynamic
                        // binder. If that conversion throws, the general catch below retries the
                        // whole read by text search.
                        int baseChannel = cyreviaObject.config.waioBaseChannel;
                        var mode = (string)cyreviaObject.config.waioMode;

                        // Only the exact, case-sensitive value "mono" selects mono. A missing or
                        // any other value selects stereo.
                        if (mode != null && "mono" == mode)
                        {
                            AudioMode = MODE_MONO;
                        }
                        else
                        {
                            AudioMode = MODE_STEREO;
                        }

                        ret = new Dictionary<string, int>(1) { { serialNumber, baseChannel } };
                    }
                }
                catch (Newtonsoft.Json.JsonReaderException jre)
                {
                    System.Diagnostics.Debug.Write(jre);

                    // These patterns match only a colon followed by one space and an opening
                    // quote. Other spacing, or an unquoted value, yields null.
                    string serialNumber = FindKeyInJson(@"""waioSerialNumber"": """, json);
                    string baseChannel = FindKeyInJson(@"""waioBaseChannel"": """, json);

                    string mode = FindKeyInJson(@"""waioMode"": """, json);

                    if (mode != null && "mono" == mode)
                    {
                        AudioMode = MODE_MONO;
                    }
                    else
                    {
                        AudioMode = MODE_STEREO;
                    }

                    // -1 marks a base channel that is missing or not an integer. For example, "3"
                    // gives 3 and "3a" or null gives -1.
                    int tmpBaseChannel = -1;
                    try
                    {
                        if (!int.TryParse(baseChannel, out tmpBaseChannel)) {
                            tmpBaseChannel = -1;
                        }
                    }
                    catch (Exception exf)
                    {
                        System.Diagnostics.Debug.WriteLine("Failed to parse base channel: " + exf.Message, "ERROR");
                    }

                    if (null != serialNumber)
                    {
                        ret = new Dictionary<string, int>(1) { { serialNumber, tmpBaseChannel } };
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.Write(e);
                    string serialNumber = FindKeyInJson(@"""waioSerialNumber"": """, json);
                    string baseChannel = FindKeyInJson(@"""waioBaseChannel"": """, json);
                    string mode = FindKeyInJson(@"""waioMode"": """, json);

                    if (mode != null && "mono" == mode)
                    {
                        AudioMode = MODE_MONO;
                    }
                    else
                    {
                        AudioMode = MODE_STEREO;
                    }

                    int tmpBaseChannel = -1;
                    try
                    {
                        if (!int.TryParse(baseChannel, out tmpBaseChannel))
                        {
                            tmpBaseChannel = -1;
                        }
                    }
                    catch (Exception exf)
                    {
                        System.Diagnostics.Debug.WriteLine("Failed to parse base channel: " + exf.Message, "ERROR");
                    }


                    if (null != serialNumber)
                    {
                        ret = new Dictionary<string, int>(1) { { serialNumber, tmpBaseChannel } };
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the text between the end of searchString and the next double quote. It returns
        /// null when the key is absent, the value is empty or no closing quote follows, because the
        /// negative or zero length is rejected. For example, searching "waioBaseChannel": " in
        /// ..."waioBaseChannel": "12",... gives "12".
        /// </summary>
        protected static string FindKeyInJson( string searchString, string json )
        {
            string ret = null;

            if( null != json && -1 != json.IndexOf(searchString))
            {
                // Only the first occurrence of the key is used.
                int startOfValue = json.IndexOf(searchString) + searchString.Length;
                int endOfValue = json.IndexOf('"', startOfValue);

                int length = endOfValue - startOfValue ;

                if ( length > 0 && length < json.Length )
                {
                    ret = json.Substring(startOfValue, length);
                }
            }
            return ret;
        }
    }
}
