/*
 * Stores an uploaded file in a SharePoint document library, encrypting it first when its extension
 * is supported and a usable data key is held on the module instance. The method finds the target
 * folder, looks for an existing file with the same name, and then either adds a new file or
 * overwrites the existing one. Which content is written depends on the string in _keyState. When
 * that state is Expired, the method asks the key server for a replacement key and stores it in the
 * shared _keyGuid and _encryptionKey fields.
 */
using System;
using System.Linq;
using System.Web;
using System.IO;
using Microsoft.SharePoint;

using DalroFen.Utils;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.SecureComm;
using DalroFen.Utils.Log;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Resources;

namespace DalroFen
{
    public partial class EvraZo : IHttpModule
    {
        /// <summary>
        /// Writes fileData under fileName in the folder at libraryUrl. Depending on the extension
        /// and _keyState, the stored bytes are either the raw data or a serialized CPPattern that
        /// carries the key GUID, the IV and the ciphertext.
        /// </summary>
        private void PutAllFileDirectly(byte[] fileData, HttpRequest req, SPSite site, string libraryUrl, string fileName)
        {
            // One encryptor and one key-server client are set up per call; the client is only used
            // when the key state is Expired.
            Encryptor encryptor = new Encryptor(EncryptionAlgorithm.Rijndael);
            DalroFenClient kmClient = new DalroFenClient(CPRegistry.KMServer, 5194);

            // A new SPSite is opened from the given site's ID and disposed when this block ends,
            // so the caller's site object is not disposed here.
            using (SPSite reopenedSite = new SPSite(site.ID))
            {
                using (SPWeb web = reopenedSite.OpenWeb(libraryUrl, false))
                {
                    // AllowUnsafeUpdates is turned on and saved before any file write, because
                    // SharePoint otherwise rejects writes that lack security validation. The same
                    // flag is turned off again at the end of the method.
                    web.AllowUnsafeUpdates = true;
                    web.Update();
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PutAllFileDirectly", "Attempting to open folder: " + libraryUrl);
                    string extension = Path.GetExtension(fileName);
                    SPFolder folder = web.GetFolder(libraryUrl);
                    SPFile file = null;

                    // A fresh 16-character IV is made on each call and stored in plain form inside
                    // each CPPattern, next to the key GUID used.
                    string iv = RandomPassword.Generate(16);
                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PutAllFileDirectly", "We are looking for: " + libraryUrl + " with " + folder.Files.Count + " files.");
                    // The loop stops at the first name match, so file stays null only when no file
                    // in the folder has that name.
                    foreach (SPFile candidate in folder.Files)
                    {
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PutAllFileDirectly", "In da loop");
                        FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PutAllFileDirectly", candidate.ToString().ToLower());

                        // Matching is a case-insensitive comparison of each file's name with the
                        // name being uploaded.
                        if (candidate.Name.ToLower() == fileName.ToLower())
                        {
                            FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PutAllFileDirectly", candidate.ToString());
                            file = candidate;
                            break;
                        }
                    }
                    // A null file means a new file is added with overwrite set to true. Otherwise
                    // the existing file's content is replaced in place by SaveBinary.
                    if (file == null)
                    {
                        // Unsupported extensions are stored as raw bytes. The early return skips
                        // the closing debug log and the AllowUnsafeUpdates reset at the end of the
                        // method.
                        if (!IsSupported(extension))
                        {
                            folder.Files.Add(fileName, fileData, true);
                            return;
                        }

                        // _keyState holds an enum name as a string, so it is compared with the
                        // text of KeyState.Active, for example "Active".
                        if (_keyState == KeyState.Active.ToString())
                        {
                            // The ciphertext is turned into a string with the default encoding and
                            // wrapped with _keyGuid and the IV. The CPPattern's string form,
                            // turned back into bytes, is what gets stored.
                            byte[] cipher = encryptor.Encrypt(fileData, _encryptionKey, iv.ToByteArray());
                            file = folder.Files.Add(fileName, new CPPattern
                            {
                                KeyGuid = _keyGuid,
                                IV = iv,
                                EncryptedString = cipher.ToDefaultEncodingString()
                            }.ToString().ToByteArray(), true);
                        }
                        else if (_keyState == KeyState.Expired.ToString())
                        {
                            // The request carries the current _keyGuid. A reply such as "g#k"
                            // splits into two parts, while a reply with no '#' or with two '#'
                            // splits into 1 or 3 parts and goes to the else branch.
                            string messageFromServer = kmClient.WriteTo(new CPMessage { Command = CPCommand.RequestNewDEK, Message = _keyGuid }.Serialize2String());
                            if (!string.IsNullOrEmpty(messageFromServer) && messageFromServer.Split('#').Length == 2)
                            {
                                string[] info = messageFromServer.Split('#');
                                if (info.Length == 2)
                                {
                                    string guid = info[0];
                                    // The new GUID and the base64-decoded key replace the instance
                                    // fields, so later encryptions that read these fields use
                                    // them. _keyState itself is not changed here.
                                    _keyGuid = guid;
                                    _encryptionKey = info[1].ToBase64ByteArray();
                                    byte[] cipher = encryptor.Encrypt(fileData, _encryptionKey, iv.ToByteArray());
                                    file = folder.Files.Add(fileName, new CPPattern
                                    {
                                        KeyGuid = guid,
                                        IV = iv,
                                        EncryptedString = cipher.ToDefaultEncodingString()
                                    }.ToString().ToByteArray(), true);
                                }
                            }
                            else
                            {
                                // If the key server gives no reply, or one that is not "guid#key",
                                // the failure is logged and the file is still encrypted, using the
                                // existing key and GUID.
                                KMLog.Write(SPResource.ProductName, Severity.Critical, string.Format(SPResource.RenewKeystates, libraryUrl));
                                byte[] cipher = encryptor.Encrypt(fileData, _encryptionKey, iv.ToByteArray());
                                file = folder.Files.Add(fileName, new CPPattern
                                {
                                    KeyGuid = _keyGuid,
                                    IV = iv,
                                    EncryptedString = cipher.ToDefaultEncodingString()
                                }.ToString().ToByteArray(), true);
                            }

                        }
                        else
                        {
                            // Any key state other than Active or Expired stores the upload
                            // unencrypted.
                            file = folder.Files.Add(fileName, fileData, true);
                        }
                    }
                    else
                    {
                        // This branch has the same decision order as the new-file branch, but it
                        // writes into the existing file with SaveBinary instead of adding one.
                        if (!IsSupported(extension))
                        {
                            // The existing file is overwritten with raw bytes, and the method
                            // returns before the closing log and the AllowUnsafeUpdates reset.
                            file.SaveBinary(fileData);
                            return;
                        }

                        if (_keyState == KeyState.Active.ToString())
                        {
                            byte[] cipher = encryptor.Encrypt(fileData, _encryptionKey, iv.ToByteArray());
                            file.SaveBinary(new CPPattern
                            {
                                KeyGuid = _keyGuid,
                                IV = iv,
                                EncryptedString = cipher.ToDefaultEncodingString()
                            }.ToString().ToByteArray());
                        }
                        else if (_keyState == KeyState.Expired.ToString())
                        {
                            // The same "guid#key" reply format is expected as in the new-file
                            // branch, and it updates the shared key fields in the same way.
                            string messageFromServer = kmClient.WriteTo(new CPMessage { Command = CPCommand.RequestNewDEK, Message = _keyGuid }.Serialize2String());
                            if (!string.IsNullOrEmpty(messageFromServer) && messageFromServer.Split('#').Length == 2)
                            {
                                string[] info = messageFromServer.Split('#');
                                if (info.Length == 2)
                                {
                                    string guid = info[0];
                                    _keyGuid = guid;
                                    _encryptionKey = info[1].ToBase64ByteArray();
                                    byte[] cipher = encryptor.Encrypt(fileData, _encryptionKey, iv.ToByteArray());
                                    file.SaveBinary(new CPPattern
                                    {
                                        KeyGuid = guid,
                                        IV = iv,
                                        EncryptedString = cipher.ToDefaultEncodingString()
                                    }.ToString().ToByteArray());
                                }
                            }
                            else
                            {
                                // A missing or malformed reply is logged as critical, naming the
                                // library. The file is then encrypted with the key and GUID the
                                // instance already holds.
                                KMLog.Write(SPResource.ProductName, Severity.Critical, string.Format(SPResource.RenewKeystates, libraryUrl));
                                byte[] cipher = encryptor.Encrypt(fileData, _encryptionKey, iv.ToByteArray());
                                file.SaveBinary(new CPPattern
                                {
                                    KeyGuid = _keyGuid,
                                    IV = iv,
                                    EncryptedString = cipher.ToDefaultEncodingString()
                                }.ToString().ToByteArray());
                            }

                        }
                        else
                        {
                            // Any key state other than Active or Expired leaves the existing file
                            // holding the upload unencrypted.
                            file.SaveBinary(fileData);
                        }
                    }

                    FileLog.WriteDebug(DebugLocation.Lens, "EvraZo:PutAllFileDirectly", "The file is updated.");
                    // The unsafe-update flag is reset and saved only on paths that reach this
                    // point, meaning after an encrypted or key-state-based write.
                    web.AllowUnsafeUpdates = false;
                    web.Update();
                }
            }
        }
    }
}
