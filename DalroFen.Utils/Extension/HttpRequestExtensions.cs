using System;
using System.Security.Principal;
using System.Web;
using System.Xml;

namespace DalroFen.Utils.Extension
{
    /// <summary>
    /// Extension methods for HttpRequest
    /// </summary>
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// Check whether request is AJAX
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static bool IsAjax(this HttpRequest request)
        {
            // A missing X-Requested-With header compares as empty and gives false.
            return (request.Headers.Get("X-Requested-With") ?? "").Equals("XMLHttpRequest",
                                                                          StringComparison.
                                                                              InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Check whether request is JSON
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static bool IsJson(this HttpRequest request)
        {
            // The prefix match also accepts types with parameters, such as "application/json;
            // charset=utf-8".
            return request.ContentType.StartsWith("application/json", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The identity the web server signed the request in with (IIS: LogonUserIdentity). Mono's
        /// System.Web does not implement LogonUserIdentity, so there the request's user stands in.
        /// </summary>
        public static IIdentity LogonIdentity(this HttpRequest req)
        {
            try
            {
                return req.LogonUserIdentity;
            }
            catch (NotImplementedException)
            {
                return HttpContext.Current.User.Identity;
            }
        }

        /// <summary>
        /// Get XMLDocument from http request
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public static XmlDocument SneakAPeek(this HttpRequest req)
        {
            var xmlDocument = new XmlDocument();
            // With no resolver, external entities and DTDs are not fetched while the body is
            // parsed.
            xmlDocument.XmlResolver = null;
            // Any read or parse failure returns an empty document whose DocumentElement is null.
            try
            {
                xmlDocument.LoadXml(req.GetContentPost());
            }
            catch { } // ignore the errors
            return xmlDocument;
        }

        /// <summary>
        /// Get string from Http request
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public static string GetContentPost(this HttpRequest req)
        {
            string content = "";
            // The stream position is saved and restored so later readers of InputStream start from
            // the same point.
            long position = req.InputStream.Position;
            content = req.BinaryRead(req.ContentLength).ToUTF8EncodingString();
            req.InputStream.Position = position;
            return content;
        }
    }
}
