namespace DalroFen.Utils.MEK
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml.Linq;
    using global::Security.Cryptography;

    /// <summary>
    /// Backs up the master key for two or three administrators: the master key text is encrypted
    /// once under each chosen administrator's password in turn (AES, key and IV derived from the
    /// password), so all of their passwords are needed to restore it (RestoreMekCngUtil).
    /// </summary>
    public static class BackupMekCngUtil
    {
        /// <summary>
        /// Writes the backup file into the folder. logins maps each administrator to the password,
        /// chosen maps the chosen administrators to their places 1..3. False when there is no
        /// master key to back up.
        /// </summary>
        public static bool MultiEncryptMekCng(Dictionary<string, string> logins, Dictionary<string, int> chosen, string folder)
        {
            if (string.IsNullOrEmpty(CPRegistry.MekKey))
            {
                return false;
            }
            List<string> admins = chosen.OrderBy(c => c.Value).Select(c => c.Key).ToList();
            byte[] salt = new byte[16];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(salt);
            }
            byte[] data = Encoding.UTF8.GetBytes(EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey));
            foreach (string admin in admins)
            {
                data = Transform(data, logins[admin], salt, true);
            }
            var backup = new XDocument(new XElement("MEK",
                new XElement("Admin1", admins[0]),
                new XElement("Admin2", admins[1]),
                new XElement("Admin3", admins.Count > 2 ? admins[2] : string.Empty),
                new XElement("Salt", Convert.ToBase64String(salt)),
                new XElement("Key", Convert.ToBase64String(data))));
            backup.Save(Path.Combine(folder, "MEK_Backup_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml"));
            return true;
        }

        /// <summary>
        /// One layer: AES with the key and IV derived from the password and the backup's salt.
        /// </summary>
        internal static byte[] Transform(byte[] data, string password, byte[] salt, bool encrypt)
        {
            using (var derive = new Rfc2898DeriveBytes(password, salt, 10000))
            using (var aes = new AesCngProvider())
            {
                byte[] key = derive.GetBytes(32);
                byte[] iv = derive.GetBytes(16);
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor(key, iv) : aes.CreateDecryptor(key, iv))
                {
                    return transform.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }
    }
}
