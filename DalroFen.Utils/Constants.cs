/*
 * Holds values shared across the library: a fixed en-US culture, the leading bytes that mark a
 * UTF-8 file, the extensions treated as Office files, a protection prefix, the build number, an
 * InfoPath namespace, key names, and the algorithm used for encryption. Every member is static, so
 * the class is never instantiated to use them. The one method builds a fresh HTML error page on
 * each call and leaves three numbered placeholders in the markup for a caller to fill.
 */
using System.Globalization;
using System.Text;

namespace DalroFen.Utils
{
    /// <summary>
    /// Shared constants
    /// </summary>
    public class Constants
    {
        // Global
        public static readonly CultureInfo DEFAULT_CULTURE = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// If a file begins with this byte array, the file is UTF-8.
        /// </summary>
        public static readonly byte[] UTF_8_CODE = { 239, 187, 191 };


        // Constant used to hardcode list of Office file types.
        public static readonly string[] OFFICE_FILE = new string[]
        {
            ".doc",
            ".docx",
            ".docm",
            ".dotx",
            ".dotm",
            ".xls",
            ".xlt",
            ".xlsx",
            ".xlsm",
            ".xltx",
            ".xltm",
            ".xlsb",
            ".xlam",
            ".ppt",
            ".pptx",
            ".pptm",
            ".potx",
            ".potm",
            ".ppam",
            ".ppsx",
            ".ppsm"
        };

        /// <summary>
        /// Protection prefix
        /// </summary>
        public const string DALROFEN_PREFIX = "^^ Protected by DalroFen ^^";

        /// <summary>
        /// Build Number
        /// </summary>
        public const string BuildNumber = "1.8.0.44";


        /// <summary>
        /// Creates the error page body shown when copying a document to another location fails.
        /// </summary>
        /// <returns></returns>
        public static StringBuilder CreateErrorPageCopyLocation()
        {
            // A new builder is made on each call, so a caller can append to or format its copy
            // without affecting any other caller.
            StringBuilder html = new StringBuilder();
            html.Append("<head>\n");
            // The stylesheets and the spacer image use root-relative paths under /_layouts, so
            // they resolve only against the site that serves the page. The second sheet always
            // comes from the 1033 folder, whatever the user's language.
            html.Append("<link href=\"/_layouts/styles/dlgframe.css\" type=\"text/css\" rel=\"stylesheet\">\n");
            html.Append("<link href=\"/_layouts/1033/styles/Themable/corev4.css\" type=\"text/css\" rel=\"stylesheet\">\n");
            html.Append("</head>\n");
            html.Append("<body>\n");
            // The outer block is fixed at 500 by 164 pixels with overflow hidden. Long text in the
            // placeholders is clipped rather than growing the dialog.
            html.Append("<div id=\"s4-workspace\" style=\"height: 164px; width: 500px; overflow: hidden;\"> \n");
            html.Append("\t\t<div id=\"s4-bodyContainer\">\n");
            html.Append("<div class=\"s4-pr s4-widecontentarea\" id=\"s4-mainarea\">\n");
            html.Append("<div id=\"MSO_ContentTable\" class=\"s4-ca s4-ca-dlgNoRibbon\" style=\"margin-left: 0px\">\n");
            html.Append("\t<div class=\"s4-ba\">\n");
            html.Append("\t\t<div class=\"ms-bodyareacell\">\n");
            html.Append("\t\t\t<div id=\"ctl00_MSO_ContentDiv\">\n");
            html.Append("\t\t\t\t<table width=\"100%\" border=\"0\">\n");
            html.Append("\t\t\t\t\t<tbody>\n");
            html.Append("\t\t\t\t\t\t<tr>\n");
            html.Append("\t\t\t\t\t\t\t<td width=\"100%\">\n");
            html.Append("\t\t\t\t\t\t\t<table width=\"100%\" cellspacing=\"0\" cellpadding=\"2\" border=\"0\" id=\"ctl00_PlaceHolderMain_ctl00\" class=\"ms-toolbar\">\n");
            html.Append("\t\t\t\t\t\t\t\t<tbody>\n");
            html.Append("\t\t\t\t\t\t\t\t\t<tr>\n");
            html.Append("\t\t\t\t\t\t\t\t\t<td nowrap=\"nowrap\" class=\"ms-toolbar\">\n");
            html.Append("\t\t\t\t\t\t\t\t\t<table cellspacing=\"0\" cellpadding=\"1\" border=\"0\">\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t<tbody>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t<tr>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t\t<td nowrap=\"nowrap\" style=\"\" class=\"ms-toolbar\">\n");
            // The link reads window.frameElement, so it works only when the page is loaded inside
            // a frame. It calls commonModalDialogClose on that frame element with the arguments 1
            // and null.
            html.Append("\t\t\t\t\t\t\t\t\t\t\t\t\t<a accesskey=\"O\" title=\"RefreshPage\" class=\"ms-toolbar\" id=\"ctl00_PlaceHolderMain_ctl00_RptControls_done_LinkText\" href=\"javascript:window.frameElement.commonModalDialogClose(1, null);\">Refresh page</a>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t\t</td>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t</tr>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t</tbody>\n");
            html.Append("\t\t\t\t\t\t\t\t\t</table>\n");
            html.Append("\t\t\t\t\t\t\t\t\t</td>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t<td width=\"99%\" nowrap=\"nowrap\" class=\"ms-toolbar\"><img width=\"1\" height=\"18\" alt=\"\" src=\"/_layouts/images/blank.gif\"></td>\n");
            html.Append("\t\t\t\t\t\t\t\t\t</tr>\n");
            html.Append("\t\t\t\t\t\t\t\t</tbody>\n");
            html.Append("\t\t\t\t\t\t\t</table>\n");
            html.Append("\t\t\t\t\t\t\t</td>\n");
            html.Append("\t\t\t\t\t\t</tr>\n");
            html.Append("\t\t\t\t\t\t<tr>\n");
            html.Append("\t\t\t\t\t\t\t<td>\n");
            html.Append("\t\t\t\t\t\t\t\t<table width=\"100%\" cellspacing=\"0\" cellpadding=\"1\" border=\"0\" id=\"onetidcopyresultstable\">\n");
            html.Append("\t\t\t\t\t\t\t\t\t<tbody>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t<tr valign=\"top\">\n");
            // The results table has two columns. The first, 430 pixels wide, holds the copy name
            // and its details, and the second shows a fixed Error status.
            html.Append("\t\t\t\t\t\t\t\t\t\t\t<th nowrap=\"\" align=\"left\" width=\"430px\" class=\"msv-h2\">Copy</th>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t<th nowrap=\"\" align=\"left\" class=\"msv-h2\">Status</th>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t</tr>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t<tr valign=\"top\">\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t<td align=\"left\" class=\"ms-vb2\">\n");
            // The markers {0}, {1} and {2} are written literally, and this method fills none of
            // them. If the text is passed to String.Format, they take its first three arguments in
            // order, and any literal brace added to this markup must then be doubled.
            html.Append("\t\t\t\t\t\t\t\t\t\t\t\t<span dir=\"ltr\"><b>{0}</b></span>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t</td>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t<td align=\"left\" id=\"onetidservererrors0\" class=\"ms-vb2\">\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t\t<b>Error</b>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t</td>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t</tr>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t<tr valign=\"top\">\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t<td align=\"left\" class=\"ms-vb2\">\n");
            // {1} sits in a left-to-right span. {2} follows a line break and a small non-breaking
            // space, so both share the first column under the bold {0}.
            html.Append("\t\t\t\t\t\t\t\t\t\t\t\t<span dir=\"ltr\">{1}</span><br>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t\t<font size=\"1\">&nbsp;</font>{2}\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t</td>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t\t<td align=\"left\" class=\"ms-vb2\" id=\"onetidattempterrors0\">Error</td>\n");
            html.Append("\t\t\t\t\t\t\t\t\t\t</tr>\n");
            html.Append("\t\t\t\t\t\t\t\t\t</tbody>\n");
            html.Append("\t\t\t\t\t\t\t\t</table>\n");
            html.Append("\t\t\t\t\t\t\t</td>\n");
            html.Append("\t\t\t\t\t\t</tr>\n");
            html.Append("\t\t\t\t\t</tbody>\n");
            html.Append("\t\t\t\t</table>\n");
            html.Append("\t\t\t</div>\n");
            html.Append("\t\t</div>\n");
            html.Append("\t</div>\n");
            html.Append("</div>\n");
            html.Append("\t\t</div>\n");
            html.Append("\t</div>\n");
            html.Append("</div>\n");
            html.Append("</body>\n");
            // A StringBuilder is returned rather than a string, so the caller can still change the
            // markup before calling ToString.
            return html;
        }

        // Constants for the XML namespaces for InfoPath
        public const string NAMESPACE_IDENTIFY_INFOPATH = "http://schemas.microsoft.com/office/infopath/2003/myXSD";
        /// <summary>
        /// Constants used to find keys that were set by applications.
        /// </summary>
        public const string URL_ROOT_DIR = "&RootFolder=";
        /// <summary>
        /// This is a bare key name, unlike URL_ROOT_DIR, which is shaped as a query-string fragment
        /// with a leading ampersand and a trailing equals sign.
        /// </summary>
        public const string DATA_KEY = "DalroFenData";
        /// <summary>
        /// The algorithm every document and field is encrypted and decrypted with.
        /// </summary>
        public const DalroFen.Utils.Crypt.EncryptionAlgorithm CURRENT_ALGORITHM = DalroFen.Utils.Crypt.EncryptionAlgorithm.Rijndael;
    }
}
