/*
 * Reads and writes marker strings that carry a key identifier, an IV and a ciphertext. The
 * constructor parses the first marker in a string, GetPatterns walks a string and parses each
 * marker it reaches, and ToString produces the text both of them read. Parsing takes the decimal
 * length between the marker and the semicolon, reads exactly that many characters after the
 * semicolon, and splits them on "[^]". The first two fields become KeyGuid and IV, and the rest
 * are joined back as EncryptedString. IsProtected only checks whether the marker text occurs
 * anywhere.
 */
using System;
using System.Collections.Generic;
using DalroFen.Utils.Log;

namespace DalroFen.Utils
{
    /// <summary>
    /// Marker layout is "ProtectedByDalroFen" + length + ";" + KeyGuid[^]IV[^]EncryptedString,
    /// where length counts only the part after the semicolon.
    /// </summary>
    public class CPPattern
    {
        private const string DALROFEN_MARK_STRING = "ProtectedByDalroFen";
        /// <summary>
        /// {0} is the payload length and {1} to {3} are the three fields, so the output has the
        /// layout that the constructor and GetPatterns parse.
        /// </summary>
        private const string DALROFEN_FORMAT_STRING = "ProtectedByDalroFen{0};{1}[^]{2}[^]{3}";
        public string KeyGuid { get; set; }
        public string IV { get; set; }
        public string EncryptedString { get; set; }

        /// <summary>
        /// Init an instance with pattern string 
        /// </summary>
        /// <param name="input"></param>
        public CPPattern(string input)
        {
            // An empty string is rejected here as well as null.
            if (string.IsNullOrEmpty(input)) throw new ArgumentNullException("input");
            // Everything up to and including the first marker is dropped, so text before the
            // marker is ignored.
            input = input.Substring(input.IndexOf(DALROFEN_MARK_STRING) + DALROFEN_MARK_STRING.Length);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPPattern.Init", "input = " + input);
            int indexOfFlag = input.IndexOf(';');
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPPattern.Init", "index = " + indexOfFlag);
            // The characters between the marker and the first semicolon must be a decimal number,
            // or int.Parse throws FormatException.
            int messageLength = int.Parse(input.Substring(0, indexOfFlag));
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPPattern.Init", "messageLength = " + messageLength);
            // Exactly messageLength characters are read after the semicolon, and Substring throws
            // if the input is shorter. Empty fields are removed by the split, so KeyGuid and IV
            // must be non-empty to stay at positions 0 and 1.
            string[] subStrings = input.Substring(indexOfFlag + 1, messageLength).Split(new[] { "[^]" }, StringSplitOptions.RemoveEmptyEntries);
            KeyGuid = subStrings[0];
            IV = subStrings[1];
            // The remaining parts are rejoined with the separator, so a ciphertext that itself
            // contains "[^]" survives. For example "k[^]v[^]x[^]y" gives KeyGuid "k", IV "v" and
            // EncryptedString "x[^]y". With exactly two parts the count is 0 and the result is an
            // empty string.
            EncryptedString = String.Join("[^]", subStrings, 2, subStrings.Length - 2);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPPattern.Init", "KeyGuid = " + KeyGuid);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPPattern.Init", "IV = " + IV);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPPattern.Init", "EncryptedString = " + EncryptedString);
        }

        /// <summary>
        /// GetPatterns uses this constructor with an object initializer to fill in the parsed
        /// fields.
        /// </summary>
        public CPPattern() { }
        /// <summary>
        /// check if the input string is protected by dalrofen
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool IsProtected(string input)
        {
            // This is an ordinal, case-sensitive search. A null input throws
            // NullReferenceException.
            bool result = input.Contains(DALROFEN_MARK_STRING);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPPattern.IsProtected", result ? "The file is encrypted." : "The file is not encrypted.");
            return result;
        }

        /// <summary>
        /// Get all patterns from the input string
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static List<CPPattern> GetPatterns(string input)
        {
            List<CPPattern> list = new List<CPPattern>();

            // Search position. After each pattern it points just past that pattern's payload, so a
            // marker inside a payload is never taken as a new pattern.
            int indexOfBeginning = 0;
            while (input.IndexOf(DALROFEN_MARK_STRING, indexOfBeginning) >= 0)
            {
                // Skips past the marker to the first digit of the length.
                indexOfBeginning = input.IndexOf(DALROFEN_MARK_STRING, indexOfBeginning) + DALROFEN_MARK_STRING.Length;
                // The length is the text from there up to the next semicolon. For
                // "ProtectedByDalroFen7;a[^]b[^]c" it is 7.
                int messageLength = int.Parse(input.Substring(indexOfBeginning, input.IndexOf(';', indexOfBeginning) - indexOfBeginning));
                // Moves to the first payload character, just after the semicolon.
                indexOfBeginning = input.IndexOf(';', indexOfBeginning) + 1;
                string[] subStrings = input.Substring(indexOfBeginning, messageLength).Split(new[] { "[^]" }, StringSplitOptions.RemoveEmptyEntries);

                list.Add(new CPPattern { KeyGuid = subStrings[0], IV = subStrings[1], EncryptedString = String.Join("[^]", subStrings, 2, subStrings.Length - 2) });

                // Continues the search after this payload. In the example the position ends after
                // "c", no further marker is found, and one item is returned. Input without any
                // marker returns an empty list.
                indexOfBeginning += messageLength;
            }

            return list;
        }

        /// <summary>
        /// The output is accepted by the constructor and GetPatterns, as long as KeyGuid and IV are
        /// non-empty.
        /// </summary>
        public override string ToString()
        {
            // The length is taken over the joined payload; for KeyGuid "a", IV "b" and
            // EncryptedString "c" it is 7, giving "ProtectedByDalroFen7;a[^]b[^]c".
            return string.Format(DALROFEN_FORMAT_STRING, string.Format("{0}[^]{1}[^]{2}", KeyGuid, IV, EncryptedString).Length, KeyGuid, IV, EncryptedString);
        }
    }
}
