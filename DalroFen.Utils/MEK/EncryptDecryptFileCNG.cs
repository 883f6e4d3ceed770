/*
 * Encrypts or decrypts a whole file with AES through a CNG provider, using a key and IV that are
 * kept encrypted in CPRegistry. Both methods first decrypt the stored key and IV text with
 * EncryptDecryptMekCng, decode the base64 after the '^', and ask AesCngProvider for a transform.
 * Encryption pushes plaintext bytes into a CryptoStream that writes the output file. Decryption
 * pulls plaintext bytes out of a CryptoStream that wraps the input file. Encryption logs failures
 * and returns false, while decryption rethrows them as a new exception.
 */
namespace DalroFen.Utils.MEK
{
    using DalroFen.Utils.Log;
    using System;
    using System.IO;
    using System.Security.Cryptography;

    public class EncryptDecryptFileCNG
    {
        public static bool EncryptFileAesCng(string inputFile, string outputFile)
        {
            try
            {
                string[] keyAndIV = new string[] { "", "" };
                // Both stored values are decrypted again on every call, so a change in CPRegistry
                // takes effect on the next file.
                keyAndIV[0] = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey);
                keyAndIV[1] = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekIV);
                // The decrypted text holds a prefix, then '^', then the base64 key or IV.
                byte[] key = Convert.FromBase64String(keyAndIV[0].Substring(keyAndIV[0].IndexOf('^') + 1));
                // With no '^' in the text, IndexOf gives -1 and Substring(0) decodes the whole
                // string.
                byte[] initialVector = Convert.FromBase64String(keyAndIV[1].Substring(keyAndIV[1].IndexOf('^') + 1));
                // FileMode.Create truncates any existing file, and it happens before the input is
                // opened, so a missing input still leaves an empty output file.
                FileStream outputStream = new FileStream(outputFile, FileMode.Create);
                global::Security.Cryptography.AesCngProvider provider = new global::Security.Cryptography.AesCngProvider();
                ICryptoTransform transform = provider.CreateEncryptor(key, initialVector);
                CryptoStream cryptoStream = new CryptoStream(outputStream, transform, CryptoStreamMode.Write);
                FileStream inputStream = new FileStream(inputFile, FileMode.Open);
                while (true)
                {
                    int value;
                    if ((value = inputStream.ReadByte()) == -1)
                    {
                        inputStream.Close();
                        // Closing the CryptoStream flushes the final cipher block, so the output
                        // file is complete only after this call.
                        cryptoStream.Close();
                        outputStream.Close();
                        break;
                    }
                    cryptoStream.WriteByte((byte) value);
                }
            }
            catch (Exception exception)
            {
                // The message and the stack trace go to the log as two separate entries before the
                // method returns false.
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "EncryptDecryptFileCNG.EncryptFileAesCng", exception.Message);
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "EncryptDecryptFileCNG.EncryptFileAesCng", exception.StackTrace);
                return false;
            }
            return true;
        }

        public static bool DecryptFileAesCng(string inputFile, string outputFile)
        {
            try
            {
                string[] keyAndIV = new string[] { "", "" };
                keyAndIV[0] = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey);
                keyAndIV[1] = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekIV);
                // The decrypted text holds a prefix, then '^', then the base64 key or IV.
                byte[] key = Convert.FromBase64String(keyAndIV[0].Substring(keyAndIV[0].IndexOf('^') + 1));
                byte[] initialVector = Convert.FromBase64String(keyAndIV[1].Substring(keyAndIV[1].IndexOf('^') + 1));
                // The input is opened before the output is created, so a missing input file fails
                // without touching outputFile.
                FileStream inputStream = new FileStream(inputFile, FileMode.Open);
                global::Security.Cryptography.AesCngProvider provider = new global::Security.Cryptography.AesCngProvider();
                ICryptoTransform transform = provider.CreateDecryptor(key, initialVector);
                // In Read mode, bytes are decrypted as they are pulled, so a wrong key or
                // corrupted data shows up as an exception from ReadByte near the end.
                CryptoStream cryptoStream = new CryptoStream(inputStream, transform, CryptoStreamMode.Read);
                FileStream outputStream = new FileStream(outputFile, FileMode.Create);
                while (true)
                {
                    int value;
                    if ((value = cryptoStream.ReadByte()) == -1)
                    {
                        outputStream.Close();
                        cryptoStream.Close();
                        inputStream.Close();
                        break;
                    }
                    outputStream.WriteByte((byte) value);
                }
            }
            catch (Exception exception)
            {
                // Only the message is kept, so the original exception type and stack trace are not
                // carried to the caller.
                throw new Exception("Error: Decrypting File " + exception.Message);
            }
            // The method either returns true or throws, so false is never returned.
            return true;
        }
    }
}
