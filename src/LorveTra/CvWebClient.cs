/*
 * Sends blocking HTTP requests that never throw to the caller. SendRequest returns the response
 * body decoded as UTF-8, or an empty string with the error text placed in its ref argument.
 * PingCheck sends a HEAD request and reports reachability as a bool. Each call creates and
 * disposes its own HttpClient.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace LorveTra
{
	public static class CvWebClient
	{
		public static string SendRequest(string uri, string data, string contentType, string method, ref string exceptionMsg)
		{
            // Stays empty on failure, so an empty result alone cannot tell a failure from an empty
            // body; check exceptionMsg as well.
            string result = string.Empty;
			try
			{
                byte[] buffer = null;
                using (HttpClient client = new HttpClient())
                {
                    // Data becomes the body whatever the method is. A null data makes
                    // StringContent throw, and that message is reported through exceptionMsg.
                    HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), uri)
                    {
                        Content = new StringContent(data)
                    };
                    if(!string.IsNullOrEmpty(contentType))
                        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                    var response = client.SendAsync(request).Result;
                    // An error status is a failure too: its reason goes to exceptionMsg.
                    response.EnsureSuccessStatusCode();
                    buffer = response.Content.ReadAsByteArrayAsync().Result;
                }
                result = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            }
            catch(Exception e)
            {
                // This is the only place exceptionMsg is written, so on success the caller's value
                // is left as it was. Transport failures reach here through .Result wrapped in an
                // AggregateException, so the text is that wrapper's message. A bad status instead
                // gives the HttpRequestException message.
                exceptionMsg = e.Message;
            }
            return result;

		}

        public static bool PingCheck(string url, bool checkOnlyOKStatus = true)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Head, url);
                    // This blocks until the response arrives. Any exception, such as a refused
                    // connection or a timeout, falls through to return false.
                    var response = client.SendAsync(request).Result;
                    // With checkOnlyOKStatus false a 404 still counts as reachable, since it shows
                    // a server answered.
                    return (response.StatusCode == System.Net.HttpStatusCode.OK || (!checkOnlyOKStatus && response.StatusCode == System.Net.HttpStatusCode.NotFound));
                }
            }
            catch(Exception)
            {}
            return false;
        }
	}
}
