using System;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Net.Sockets;
using DalroFen.Utils.Log;
using System.Text.RegularExpressions;


namespace DalroFen.Utils.Extension
{
    /// <summary>
    /// 对CLR类型string进行的扩展
    /// </summary>
    public static class StringExtension
    {
        #region Regex
        private static MatchEvaluator AsciiToNativeEvaluator = new MatchEvaluator(m =>
        {
            return ((char)int.Parse(m.Groups["Value"].Value, NumberStyles.HexNumber)).ToString();
        });

        /// <summary>
        /// Does the same conversion as AsciiToNativeEvaluator, as a separate delegate used by
        /// EcmaScriptStringLiteralDecode.
        /// </summary>
        private static MatchEvaluator EcmaScriptEvaluator = new MatchEvaluator(m =>
        {
            return ((char)int.Parse(m.Groups["Value"].Value, NumberStyles.HexNumber)).ToString();
        });

        #endregion

        /// <summary>
        /// 判断是否包含HTML标签
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool ContainsHtmlTag(this string s)
        {
            // The lazy *? stops at the first '>' after a '<', and (.|\n) lets a match span lines.
            // Any '<' that is followed later by '>' counts, so "a < b > c" also returns true.
            return Regex.IsMatch(s, "<(.|\n)*?>");
        }

        /// <summary>
        /// 将字符串转换为byte数组
        /// </summary>
        /// <param name="s">待转换的字符串</param>
        /// <returns>转换后的byte数组</returns>
        public static byte[] ToByteArray(this string s)
        {
            // Windows-1252 (Windows' usual ANSI code page) maps each byte to one character and back,
            // so ciphertext carried as text round-trips; Encoding.Default is UTF-8 under Mono.
            return Encoding.GetEncoding(1252).GetBytes(s);
        }


        /// <summary>
        /// 将字符串转换为UTF8编码的byte数组
        /// </summary>
        /// <param name="s">待转换的字符串</param>
        /// <returns>转换后的byte数组</returns>
		public static byte[] ToUTF8ByteArray(this string s)
        {
			// UTF-8 uses one to four bytes per character, so the array can be longer than
			// s.Length, unlike the one-byte-per-character result of ToByteArray.
			return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// This is not the inverse of ToBase64ByteArray: this method encodes the string's
        /// Encoding.Default bytes as Base64 text, while that method decodes Base64 text into bytes.
        /// </summary>
        public static string ToBase64String(this string s)
        {
            return Convert.ToBase64String(Encoding.Default.GetBytes(s));
        }

        public static byte[] ToBase64ByteArray(this string s)
        {
            // Throws FormatException when s is not valid Base64 text.
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// Converts ASCII encoded Chars to Unicode characters
        /// </summary>
        /// <param name="value">Any string - either pure ASCII or Unicode (in which case
        /// nothing is converted</param>
        /// <returns></returns>
        public static string ConvertAscii2Native(this string value)
        {
            // Only a backslash, then 'u', then exactly four letters or digits is replaced; other
            // text, including a lone backslash, passes through unchanged. Output from
            // ConvertNative2Ascii decodes back to the original here.
            return Regex.Replace(value, @"\\u(?<Value>[a-zA-Z0-9]{4})", AsciiToNativeEvaluator);
        }

        /// <summary>
        /// Converts characters above 127 to the \u00FF escape format.
        /// Leaves pure ASCII strings unchanged.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ConvertNative2Ascii(this string value)
        {
           StringBuilder sb = new StringBuilder();
            // Iterates over UTF-16 code units, so a character outside the Basic Multilingual Plane
            // becomes two escapes, one for each surrogate.
            foreach (char c in value)
            {
                // Any Unicode 0 - 127 chars treat as ASCII chars
                if (c > 127)
                {
                    string encoded = @"\u" + ((int)c).ToString("x4");
                    sb.Append(encoded);
                }
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string EcmaScriptStringLiteralDecode(this string value)
        {
            return Regex.Replace(value, @"\\u(?<Value>[a-zA-Z0-9]{4})", EcmaScriptEvaluator);
        }

		/// <summary>
		/// Converts "\t", "\n", "\r" in this string instance to Control character: Tab, linefeed and carriage-return.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string Convert2EscapeCharacter(this string value)
		{
			// Each pattern is a backslash followed by a letter, so the two-character text \t
			// becomes a single tab. The three replacements run one after another on the growing
			// result.
			return value.Replace("\\t", "\t").Replace("\\n", "\n").Replace("\\r", "\r");
		}

        public static bool CanParseGuid(this string value)
        {
            // Any exception from the Guid constructor, including the one thrown for null, maps to
            // false. Accepted forms are the ones the constructor takes, such as 32 hex digits with
            // or without hyphens or braces.
            try
            {
                Guid g = new Guid(value);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static bool IsNumber(this string inputvalue)
        {
            double resultval;
            // NumberStyles.Number allows surrounding whitespace, a leading or trailing sign, a
            // decimal point and group separators, using the current culture's symbols, but it
            // allows no exponent or currency symbol. Null or empty input returns false.
            return double.TryParse(inputvalue, NumberStyles.Number, CultureInfo.CurrentCulture.NumberFormat, out resultval);
        }

        public static bool IsCreditCard(this string num)
        {
            // The first alternative needs a leading 4, 51–55 or 6011 group, then three four-digit
            // groups, each optionally preceded by a hyphen; 4111-1111-1111-1111 matches it.
            string cardPattern = @"^((4\d{3})|(5[1-5]\d{2})|(6011))-?\d{4}-?\d{4}-?\d{4}|3[4,7][\d\s-]{15}$";
            Regex cardRegex = new Regex(cardPattern);

            return cardRegex.IsMatch(num);
        }

        // Is an IP address assigned to any network interface on this machine?
        public static bool CanBeSlaver(this string masterIpAddress)
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "StringExtension->CanBeSlaver", "masterIp->" + masterIpAddress);
            string hostName = GetLocalHostName();
            bool rc = true;
            // Returns false before any address lookup for an empty address, the loopback forms,
            // "localhost" or the machine's own host name.
            if (string.IsNullOrEmpty(masterIpAddress) || masterIpAddress == "127.0.0.1" || masterIpAddress == "0:0:0:0:0:0:0:1" || masterIpAddress == "::1" || masterIpAddress == "localhost" || masterIpAddress == System.Net.Dns.GetHostName())
            {
                return false;
            }
            IPAddress[] addresses = null;

            try
            {
                // A failed lookup is logged and leaves addresses null, which makes the result
                // false below.
                addresses = Dns.GetHostAddresses(Dns.GetHostName());
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "StringExtension->CanBeSlaver", "e->" + ex.ToString());
            }


            if (addresses == null)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "StringExtension->CanBeSlaver", "addresses->null");
                rc = false;
            }
            else
            {
                foreach (IPAddress address in addresses)
                {
                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "StringExtension->CanBeSlaver", "address->" + address);

                    if (address.ToString() == masterIpAddress)
                    {
                        rc = false;
                        break;
                    }
                }
            }
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "StringExtension->CanBeSlaver", "rc->" + rc);
            // The result is true only when the lookup succeeded and no local address text equals
            // masterIpAddress.
            return rc;
        }

        private static string GetLocalHostName()
        {
            // Returns string.Empty when Dns.GetHostName throws; both catch blocks only log, so
            // callers never see the exception.
            string hostName = string.Empty;
            try
            {
                hostName = Dns.GetHostName();
            }
            catch (SocketException se)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "StringExtension->GetLocalHostName", "e->" + se.ToString());
            }
            catch (Exception e)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "StringExtension->GetLocalHostName", "e->" + e.ToString());
            }

            FileLog.WriteDebug(DebugLocation.CommonLibraries, "StringExtension->GetLocalHostName", "hostName->" + hostName);
            return hostName;
        }
    }
}
