/*
 * Finds protected values embedded in outgoing SharePoint responses and replaces them with their
 * decrypted text before the response is returned. DecryptInfoPathPostBackResponse handles InfoPath
 * postback output in two formats: a marker-delimited one and the older CPPattern one.
 * DecryptResponseList handles list view output, using CPPattern only. Each value goes through the
 * same steps: look up its key string by GUID with GetEncryptionKeyString, split that string into a
 * key state and a Base64 key, refuse Destroyed or Deactivated keys, then decrypt with a Decryptor
 * for Constants.CURRENT_ALGORITHM. Both methods store the last key state read in the shared
 * _keyState field, and a value that cannot be decrypted is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;

using DalroFen.Utils.Log;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.Extension;
using DalroFen.Utils;
using DalroFen.Utils.Resources;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace DalroFen
{
    public partial class EvraZo : IHttpModule
    {
        #region Retrieve encrypted data for InfoPath documents
        /// <summary>
        /// Returns output with protected values replaced by plaintext. The marker pass runs first
        /// and the CPPattern pass runs second, and both build on strNewContent, so the second pass
        /// sees the result of the first.
        /// </summary>
        private string DecryptInfoPathPostBackResponse(string output)
        {
            // Start of each value in the newer format. The marker is followed by the key GUID, ^^,
            // the IV, ^^ and the URL-encoded ciphertext, and the value ends at the next double
            // quote.
            const string protectedMarker = "^^\\u002bProtected\\u002bby\\u002bDalroFen\\u002b^^";

            // Preserve original content in case there are no encrypted values, don't want to mess it up
            string strNewContent = output;
            // Searches run on this unchanged copy while replacements go into strNewContent, so
            // offsets such as startOfFoundString stay valid even after earlier values change
            // length.
            string strOldContent = strNewContent;

            // Search offset into strOldContent. It moves past each handled value so the same value
            // is not found again.
            int found = 0;
            string replacedString = string.Empty;
                        
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:InfoPathDecryptionFilter", "old content = '" + strNewContent + "'");
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:InfoPathDecryptionFilter", "is172 = '" + (strOldContent.IndexOf(protectedMarker, found) > 0) + "'");

            if (strOldContent.IndexOf(protectedMarker, found) > 0)
            {
                while (strOldContent.IndexOf(protectedMarker, found) > 0)
                {
                    int startOfFoundString = strOldContent.IndexOf(protectedMarker, found);
                    // The value ends at the first double quote after the marker, so the span
                    // covers the marker, GUID, IV and ciphertext but not the quote itself.
                    int endOfFoundString = strOldContent.IndexOf(@"""", startOfFoundString);
                    replacedString = strOldContent.Substring(startOfFoundString, endOfFoundString - startOfFoundString);

                    // Remove the "DalroFen Protected" string
                    replacedString = replacedString.Substring(protectedMarker.Length, replacedString.Length - protectedMarker.Length);
                    // Key GUID is the first part
                    string keyguid = replacedString.Substring(0, replacedString.IndexOf("^^")).ConvertAscii2Native();

                    Decryptor decryptor = new Decryptor(Constants.CURRENT_ALGORITHM);
                    // The key is looked up by the GUID taken from this value, so values in one
                    // response can each use a different key.
                    string keyString = GetEncryptionKeyString(keyguid);

                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:InfoPathDecryptionFilter", "keyGuid = '" + keyguid + "'");

                    if (string.IsNullOrEmpty(keyString))
                    {
                        //log the error
                        KMLog.Write(SPResource.ProductName, Severity.One, "Failed to retrieve encryption key. Cannot decrypt the file\t Object: " + _httpMode + _authority + _listUrl + _fileName);
                        //log the error
                        FileLog.WriteDebug(DebugLocation.Lens, "LensWatcher", "Failed to retrieve encryption key. Cannot decrypt the file\t Object: " + _httpMode + _authority + _listUrl + _fileName);
                        // Skips past this value, leaving it encrypted in the output.
                        found = endOfFoundString + 2;
                        continue;
                    }

                    // The key string is expected in the form state#Base64key. For example, S#K
                    // splits into the state S and the key K, while a string with no '#' or with
                    // two of them gives a part count other than 2 and is rejected.
                    string[] keyParts = keyString.Split(new char[] { '#' });

                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:InfoPathDecryptionFilter", "keyParts.Count = '" + keyParts.Count() + "'");

                    if (keyParts.Length != 2)
                    {
                        //log the error
                        //log it as the crypto engine integration failure
                        KMLog.Write(SPResource.ProductName, Severity.One, "The encryption key is not valid. Cannot decrypt the file\t Object: " + _httpMode + _authority + _listUrl + _fileName);
                        //log the error
                        FileLog.WriteDebug(DebugLocation.Lens, "LensWatcher", "The encryption key is not valid");
                        found = endOfFoundString + 2;
                        continue; // not valid key, leave the content unchanged.
                    }

                    byte[] keyblock = keyParts[1].ToBase64ByteArray();

                    // Stored in the shared field, so the state of the last key read here is what
                    // DecryptResponseList later checks before it parses anything.
                    _keyState = keyParts[0];

                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:InfoPathDecryptionFilter", "_keyState = '" + _keyState + "'");

                    // When the key bytes are null or the state is empty, nothing is decrypted and
                    // the value is left as it is.
                    if (keyblock != null && !string.IsNullOrEmpty(_keyState))
                    {
                        // A denied key is only logged here: the value stays encrypted and the loop
                        // moves on through the offset update at its end.
                        if (_keyState == KeyState.Destroyed.ToString() || _keyState == KeyState.Deactivated.ToString())
                        {
                            KMLog.Write(SPResource.ProductName, Severity.Two, "User: " + _currentLoginName + "\t Request: Denied (Read) to " + _keyState + " data\t Object: " + _httpMode + _authority + _listUrl + _fileName);
                        }
                        else
                        {
                            // Drops the GUID and its ^^ separator, leaving IV^^ciphertext in
                            // replacedString.
                            replacedString = replacedString.Substring(replacedString.IndexOf("^^") + 2);


                            // New IV is the first part
                            string ivValueString = replacedString.Substring(0, replacedString.IndexOf("^^")).ConvertAscii2Native();
                            // Drops the IV and its separator, so only the URL-encoded ciphertext
                            // remains for the decrypt call.
                            replacedString = replacedString.Substring(replacedString.IndexOf("^^") + 2);
                            // Encrypted Value is the second part

                            string responseText = decryptor.Decrypt(HttpUtility.UrlDecode(replacedString).ConvertAscii2Native().ToBase64ByteArray(), keyblock, ivValueString.ToByteArray()).ToUTF8EncodingString();

                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:InfoPathDecryptionFilter", "responseText.Length = '" + responseText.Length + "'");

                            //bug#31183 workaround 
                            //need to remove the tags
                            responseText = responseText.Replace("<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:space=\"preserve\">", "").Replace("</html>", "");

                            // Replaces every occurrence of the raw encrypted span in the new
                            // content with the plaintext passed through ConvertNative2Ascii, the
                            // reverse of the ConvertAscii2Native applied when the parts were read.
                            strNewContent = strNewContent.Replace(strOldContent.Substring(startOfFoundString, endOfFoundString - startOfFoundString), responseText.ConvertNative2Ascii());
                        }
                    }
                    found = endOfFoundString + 2; // Terminating ^^ length
                }

                FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:InfoPathDecryptionFilter", "new content length = '" + strNewContent.Length + "'");
            }
            // The old, Base64 encrypted document, format
            if (CPPattern.IsProtected(strNewContent))
            {
                // Patterns are read from the EcmaScript-decoded content, so each one is matched
                // back below by EcmaScript-encoding its ToString form.
                List<CPPattern> patterns = CPPattern.GetPatterns(strNewContent.EcmaScriptStringLiteralDecode());

                foreach (CPPattern pattern in patterns)
                {
                    Decryptor decryptor = new Decryptor(Constants.CURRENT_ALGORITHM);

                    string keyString = GetEncryptionKeyString(pattern.KeyGuid);

                    if (string.IsNullOrEmpty(keyString))
                    {
                        //log the error
                        KMLog.Write(SPResource.ProductName, Severity.One, "Failed to retrieve encryption key. Cannot decrypt the file\t Object: " + _httpMode + _authority + _listUrl + _fileName);
                        //log the error
                        FileLog.WriteDebug(DebugLocation.Lens, "LensWatcher", "Failed to retrieve encryption key. Cannot decrypt the file\t Object: " + _httpMode + _authority + _listUrl + _fileName);
                        continue;
                    }

                    string[] keyParts = keyString.Split(new char[] { '#' });

                    if (keyParts.Length != 2)
                    {
                        //log the error
                        KMLog.Write(SPResource.ProductName, Severity.One, "The encryption key is not valid. Cannot decrypt the file\t Object: " + _httpMode + _authority + _listUrl + _fileName);
                        //log the error
                        FileLog.WriteDebug(DebugLocation.Lens, "LensWatcher", "The encryption key is not valid");
                        continue; // No valid key, leave the content unchanged.
                    }

                    byte[] keyblock = keyParts[1].ToBase64ByteArray();

                    _keyState = keyParts[0];

                    if (keyblock != null && !string.IsNullOrEmpty(_keyState))
                    {
                        if (_keyState == KeyState.Destroyed.ToString() || _keyState == KeyState.Deactivated.ToString())
                        {
                            KMLog.Write(SPResource.ProductName, Severity.Two, "User: " + _currentLoginName + "\t Request: Denied (Read) to " + _keyState.ToLower() + " data\t Object: " + _httpMode + _authority + _listUrl + _fileName);
                            // Here a denied key leads straight to the next pattern, and that
                            // pattern stays encrypted in the content.
                            continue;
                        }

                        string decryptedString = decryptor.Decrypt(pattern.EncryptedString.ToBase64ByteArray(), keyblock, pattern.IV.ToByteArray()).ToUTF8EncodingString();

                        // The wrapper-tag removal runs on the whole accumulated content after each
                        // replacement, not only on the decrypted text.
                        strNewContent = strNewContent.Replace(SPHttpUtility.EcmaScriptStringLiteralEncode(pattern.ToString()), decryptedString)
                            //bug#31183 workaround 
                            //need to remove the tags
                            .Replace("<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:space=\"preserve\">", "").Replace("</html>", "");
                    }
                }
            }

            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:InfoPathDecryptionFilter", "new content length = '" + strNewContent.Length + "'");
            // When no value was replaced, the input string is returned as it came in.
            return strNewContent;
        }
        #endregion Retrieve encrypted data for InfoPath documents

        #region List View Web Part response
        /// <summary>
        /// Replaces CPPattern values in list view web part output with their plaintext. Patterns
        /// are parsed from a decoded copy of the body but replaced in the original output, so each
        /// search string must be re-encoded the way the output carries it.
        /// </summary>
        private string DecryptResponseList(string output)
        {
            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DecryptResponseList", "Before response = '" + output + "'");

            // Checks the _keyState left by an earlier key lookup. If it is Destroyed or
            // Deactivated, the whole response is returned unchanged before any parsing.
            if (_keyState == KeyState.Destroyed.ToString() || _keyState == KeyState.Deactivated.ToString())
            {
                KMLog.Write(SPResource.ProductName, Severity.Two, "User: " + _currentLoginName + "\t Request: Denied (Read) to " + _keyState + " data\t Object: " + _httpMode + _authority + _listUrl + _fileName);
                return output;
            }

            // Parsing starts at the first <body tag, found case-insensitively, when that tag
            // appears after position 0; otherwise the whole output is scanned.
            string responseBody = (output.ToLower().IndexOf("<body") > 0 ? output.Substring(output.ToLower().IndexOf("<body")) : output);

            // Only convert to ASCII the data coming for grid view
            if (_showInGrid == "True")
            {
                // Grid view data also goes through ConvertAscii2Native before HTML decoding.
                responseBody = SPHttpUtility.HtmlDecode(responseBody.ConvertAscii2Native());
            }
            else
            {
                responseBody = SPHttpUtility.HtmlDecode(responseBody);
            }

            List<CPPattern> patterns = CPPattern.GetPatterns(responseBody);

            foreach (CPPattern pattern in patterns)
            {
                    Decryptor decryptor = new Decryptor(Constants.CURRENT_ALGORITHM);

                    string keyString = GetEncryptionKeyString(pattern.KeyGuid);

                    if (string.IsNullOrEmpty(keyString))
                    {
                        //log the error
                        KMLog.Write(SPResource.ProductName, Severity.One, "Failed to retrieve encryption key. Cannot decrypt the file\t Object: " + _httpMode + _authority + _listUrl + _fileName);
                        //log the error
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DecryptResponseList", "Failed to retrieve encryption key. ACL name '" + _httpMode + _authority + _listUrl + _fileName + "'");
                        continue;
                    }

                    string[] keyParts = keyString.Split(new char[] { '#' });

                    if (keyParts.Length != 2)
                    {
                        //log the error
                        KMLog.Write(SPResource.ProductName, Severity.One, "The encryption key is not valid. Cannot decrypt the file\t Object: " + _httpMode + _authority + _listUrl + _fileName);
                        //log the error
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DecryptResponseList", "The encryption key is not valid");
                        continue; // No valid key, leave the content unchanged.
                    }

                    byte[] keyblock = keyParts[1].ToBase64ByteArray();

                    // Overwrites the shared _keyState for each pattern, so the early check at the
                    // top of this method sees the state of the last key read here on its next
                    // call.
                    _keyState = keyParts[0];

                    // When the key bytes are null or the state is empty, the pattern is skipped
                    // and stays in the output.
                    if (keyblock != null && !string.IsNullOrEmpty(_keyState))
                    {
                        if (_keyState == KeyState.Destroyed.ToString() || _keyState == KeyState.Deactivated.ToString())
                        {
                            KMLog.Write(SPResource.ProductName, Severity.Two, "User: " + _currentLoginName + "\t Request: Denied (Read) to " + _keyState + " data\t Object: " + _httpMode + _authority + _listUrl + _fileName);
                            continue;
                        }

                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:DecryptResponseList", "encryptedString" + pattern.EncryptedString);

                        // If decrypting one pattern fails, the exception is logged and the loop
                        // continues, leaving that pattern in the output.
                        try
                        {
                            // EncryptedString is decoded from Base64 and IV through ToByteArray,
                            // the same decoding the CPPattern pass in the InfoPath method uses.
                            string responseText = decryptor.Decrypt(pattern.EncryptedString.ToBase64ByteArray(), keyblock, pattern.IV.ToByteArray()).ToUTF8EncodingString();

                            if (_showInGrid == "True")
                            {
                                // Grid view output carries the pattern HTML-encoded and then
                                // EcmaScript-encoded, so the search string is built in that same
                                // order.
                                output = output.Replace(SPHttpUtility.EcmaScriptStringLiteralEncode(SPHttpUtility.HtmlEncode(pattern.ToString())), responseText);
                            }
                            else
                            {
                                // Other output carries the pattern only HTML-encoded.
                                output = output.Replace(SPHttpUtility.HtmlEncode(pattern.ToString()), responseText);
                            }
                        }
                        catch (Exception ex)
                        {
                            //unecrypt is failed, just go on
                            //assuming string IsProtected was falsepositive
                            //log the exception
                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo", "Exception->" + ex);
                        }
                    }
                }

            // The output is returned whether or not any pattern was replaced.
            return output;
        }
        #endregion
    }
}
