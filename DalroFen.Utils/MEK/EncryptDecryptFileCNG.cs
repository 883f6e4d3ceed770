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
                string[] strArray = new string[] { "", "" };
                strArray[0] = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey);
                strArray[1] = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekIV);
                // The decrypted text holds a prefix, then '^', then the base64 key or IV.
                byte[] key = Convert.FromBase64String(strArray[0].Substring(strArray[0].IndexOf('^') + 1));
                byte[] initialVector = Convert.FromBase64String(strArray[1].Substring(strArray[1].IndexOf('^') + 1));
                string path = outputFile;
                FileStream stream1 = new FileStream(path, FileMode.Create);
                global::Security.Cryptography.AesCngProvider provider = new global::Security.Cryptography.AesCngProvider();
                ICryptoTransform transform = provider.CreateEncryptor(key, initialVector);
                CryptoStream stream = new CryptoStream(stream1, transform, CryptoStreamMode.Write);
                FileStream stream2 = new FileStream(inputFile, FileMode.Open);
                while (true)
                {
                    int num;
                    if ((num = stream2.ReadByte()) == -1)
                    {
                        stream2.Close();
                        stream.Close();
                        stream1.Close();
                        break;
                    }
                    stream.WriteByte((byte) num);
                }
            }
            catch (Exception exception)
            {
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
                string[] strArray = new string[] { "", "" };
                strArray[0] = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey);
                strArray[1] = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekIV);
                // The decrypted text holds a prefix, then '^', then the base64 key or IV.
                byte[] key = Convert.FromBase64String(strArray[0].Substring(strArray[0].IndexOf('^') + 1));
                byte[] initialVector = Convert.FromBase64String(strArray[1].Substring(strArray[1].IndexOf('^') + 1));
                FileStream stream1 = new FileStream(inputFile, FileMode.Open);
                global::Security.Cryptography.AesCngProvider provider = new global::Security.Cryptography.AesCngProvider();
                ICryptoTransform transform = provider.CreateDecryptor(key, initialVector);
                CryptoStream stream = new CryptoStream(stream1, transform, CryptoStreamMode.Read);
                FileStream stream2 = new FileStream(outputFile, FileMode.Create);
                while (true)
                {
                    int num;
                    if ((num = stream.ReadByte()) == -1)
                    {
                        stream2.Close();
                        stream.Close();
                        stream1.Close();
                        break;
                    }
                    stream2.WriteByte((byte) num);
                }
            }
            catch (Exception exception)
            {
                throw new Exception("Error: Decrypting File " + exception.Message);
            }
            return true;
        }
    }
}
