namespace DalroFen.Utils.MEK
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml.Linq;

    /// <summary>
    /// Puts the master key of a backup file (BackupMekCngUtil) back into the registry.
    /// </summary>
    public static class RestoreMekCngUtil
    {
        /// <summary>
        /// password1..3 are those of Admin1..3 of the file (password3 is not used when the file has
        /// no Admin3). Returns the message for the administrator.
        /// </summary>
        public static string RestoreMek(string fileName, string password1, string password2, string password3)
        {
            XElement backup;
            try
            {
                backup = XDocument.Load(fileName).Descendants("MEK").First();
            }
            catch (Exception)
            {
                return "The file " + fileName + " is not a Master Encryption Key backup.";
            }
            var passwords = new List<string> { password1, password2 };
            if (!string.IsNullOrEmpty(backup.Element("Admin3").Value))
            {
                passwords.Add(password3);
            }
            byte[] salt = Convert.FromBase64String(backup.Element("Salt").Value);
            byte[] data = Convert.FromBase64String(backup.Element("Key").Value);
            string mek = string.Empty;
            try
            {
                for (int i = passwords.Count - 1; i >= 0; i--)
                {
                    data = BackupMekCngUtil.Transform(data, passwords[i], salt, false);
                }
                mek = Encoding.UTF8.GetString(data);
            }
            catch (CryptographicException)
            {
            }
            // The master key text always begins with the marker MekRegUtils writes.
            if (!mek.StartsWith("This is Decrypted^"))
            {
                return "The passwords are not correct. The Master Encryption Key was not restored.";
            }
            return MekRegUtils.RestoreMek(mek)
                ? "The Master Encryption Key was restored."
                : "The Master Encryption Key could not be written to the registry.";
        }
    }
}
