// Stand-in for SharePoint's Microsoft.SharePoint.Utilities (SPEncode, SPHttpUtility, SPUtility):
// URL, HTML and script-literal encoding, and the access-denied answer.
using System;
using System.Net;
using System.Text;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPEncode
    {
        /// <summary>Decodes %XX escapes (UTF-8); '+' is left as it is.</summary>
        public static string UrlDecodeAsUrl(string urlToDecode)
        {
            return Uri.UnescapeDataString(urlToDecode);
        }

        public static string HtmlEncode(string stringToEncode)
        {
            return WebUtility.HtmlEncode(stringToEncode);
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string stringToEncode)
        {
            return WebUtility.HtmlEncode(stringToEncode);
        }

        public static string HtmlDecode(string stringToDecode)
        {
            return WebUtility.HtmlDecode(stringToDecode);
        }

        /// <summary>
        /// Text for inside a script string literal: quotes, backslash, '&lt;', '&gt;', '&amp;', '+',
        /// control and non-ASCII characters become \uXXXX (lower-case hex); others stay.
        /// </summary>
        public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode)
        {
            var sb = new StringBuilder();
            foreach (char c in scriptLiteralToEncode ?? "")
            {
                if (c < 0x20 || c > 0x7e || "\"'\\<>&+".IndexOf(c) >= 0)
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public static class SPUtility
    {
        /// <summary>
        /// Answers the current request with access denied (403 for a signed-in user, 401 otherwise)
        /// and ends it; without a request, throws UnauthorizedAccessException.
        /// </summary>
        public static void HandleAccessDenied(Exception ex)
        {
            HttpContext http = HttpContext.Current;
            if (http == null)
            {
                throw new UnauthorizedAccessException(ex.Message, ex);
            }
            HttpResponse response = http.Response;
            response.Clear();
            response.StatusCode = http.Request.IsAuthenticated ? 403 : 401;
            response.ContentType = "text/plain";
            response.Write("Access denied. " + ex.Message);
            response.End();
        }
    }
}
