/*
 * Downloads a text document over plain HTTP and hands it back as a task that yields the body as a
 * string. The URL is built from a host and a path, the asynchronous begin/end response pair is
 * wrapped as a task, and a continuation reads the body only on status 200, returning null for any
 * other status. Setup errors are logged and the method returns a null task instead of a task.
 */
using System;
using System.Linq;

using System.IO;
using System.Net;
using System.Diagnostics;

using System.Threading.Tasks;

namespace GardeLor
{
    /// <summary>
    /// Fetches the raw description JSON from an CYREVIA server asynchronously.
    /// </summary>
    class HTTP
    {
        public const string REQUEST_URI = "/description.json";
        public const int REQUEST_TIMEOUT_MS = 4000;
        /// <summary>
        /// Requests an CYREVIA server and return the raw JSON from its Task.Result (string)
        /// </summary>
        /// <param name="host">Assumes port  80</param>
        /// <returns>
        /// Task<String> raw json.
        /// </returns>
        public static Task<string> requestCyreviaJson( string host, string requestUri = REQUEST_URI, int requestTimeoutMs = REQUEST_TIMEOUT_MS )
        {
            try
            {
                WebRequest webRequest = WebRequest.Create( string.Format(@"http://{0}{1}", host, requestUri ) );
                webRequest.Timeout = requestTimeoutMs;

                // The null state argument is passed because the continuation takes everything it
                // needs from the task's result.
                var taskPendingWebResponse = Task<WebResponse>.Factory.FromAsync(
                    webRequest.BeginGetResponse,
                    webRequest.EndGetResponse,
                    null
                );

                return taskPendingWebResponse.ContinueWith(
                    (Task<WebResponse> t) =>
                    {
                        String raw_cyrevia_json = null;
                        // Errors from the response task come out here, when t.Result is read, and
                        // they fault the task the caller gets.
                        HttpWebResponse response = t.Result as HttpWebResponse;
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            StreamReader stream = null;
                            try
                            {
                                stream = new StreamReader(response.GetResponseStream());
                                raw_cyrevia_json = stream.ReadToEnd();
                            }
                            catch (Exception e) {
                                System.Diagnostics.Debug.Write(e);
                            }
                            finally
                            {
                                // The reader is closed before the response it wraps, and both
                                // close even if reading the body throws.
                                if (null != stream) { stream.Close(); }
                                if (null != response) { response.Close(); }
                            }
                        }
                        else
                        {
                            // Another success status, such as 204: no body is read, but the
                            // connection is freed.
                            response.Close();
                        }
                        return raw_cyrevia_json;
                    }
                );
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.Write(e);
            }
            // Callers must check for null before waiting on the result.
            return null;            
        }
    }
}
