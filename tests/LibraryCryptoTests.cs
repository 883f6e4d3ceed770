/*
 * Exercises the library's encryption pieces against the machine registry: Encryptor and Decryptor
 * round trips, the protected-string pattern, documents and ACL files saved under the master
 * encryption key (MEK), the MEK's own registry storage, file encryption, and backup and restore of
 * the MEK among chosen admins. xUnit makes one instance per test, so the constructor and Dispose
 * bracket every test. The constructor saves the install path, MEK key and MEK IV, then points the
 * install path at a fresh temporary folder with a Config subfolder. Dispose writes the saved
 * values back and deletes the folder. NewMek makes and stores a fresh key each call, so a second
 * call leaves anything saved earlier under a key the registry no longer holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DalroFen.Utils;
using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.Crypt;
using DalroFen.Utils.MEK;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The library's crypto jobs. Each test works in an install folder of its own (the registry's
    /// INSTALLED_DIR_PATH, written with backslashes as the product writes it) and puts the previous
    /// registry values back when it ends.
    /// </summary>
    public class LibraryCryptoTests : IDisposable
    {
        /// <summary>
        /// Per-test install root; Dispose deletes it with everything the test wrote.
        /// </summary>
        private readonly string _folder;
        /// <summary>
        /// Values read before the test changes them and written back in Dispose, so the registry
        /// keeps its earlier settings.
        /// </summary>
        private readonly string _oldInstalledDir;
        private readonly string _oldMekKey;
        private readonly string _oldMekIv;

        public LibraryCryptoTests()
        {
            // Makes sure the product key is there before its values are read.
            CPRegistry.CreateDalroFenKey();
            _oldInstalledDir = CPRegistry.InstalledDirPath;
            _oldMekKey = CPRegistry.MekKey;
            _oldMekIv = CPRegistry.MekIV;
            // The GUID in "N" format (32 hex digits, no dashes) keeps each test's folder apart
            // from every other run.
            _folder = Path.Combine(Path.GetTempPath(), "crypto-" + Guid.NewGuid().ToString("N"));
            // Config is where the stores under test write, such as Config/secure.xml and
            // Config/acls.cpf.
            Directory.CreateDirectory(Path.Combine(_folder, "Config"));
            // Written with backslashes and a closing backslash, the form the product keeps; for
            // example /tmp/crypto-ab12 becomes \tmp\crypto-ab12\.
            CPRegistry.InstalledDirPath = _folder.Replace('/', '\\') + "\\";
        }

        public void Dispose()
        {
            CPRegistry.InstalledDirPath = _oldInstalledDir;
            CPRegistry.MekKey = _oldMekKey;
            CPRegistry.MekIV = _oldMekIv;
            // The recursive delete also removes Config and any files the test left in it.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// A MEK written to the registry as the console's first start writes it.
        /// </summary>
        internal static byte[] NewMek()
        {
            // The generated Key is returned so tests can decrypt directly with the raw key, which
            // the registry holds only in encrypted form.
            using (var aes = new global::Security.Cryptography.AesCngProvider())
            {
                aes.GenerateKey();
                aes.GenerateIV();
                // The write must report success; both key and IV are stored encrypted, so this
                // return value is the only way a test gets the raw key.
                Assert.True(MekRegUtils.mekRegWrite(aes.Key, aes.IV));
                return aes.Key;
            }
        }

        /// <summary>
        /// Runs once for each algorithm, and both must round-trip under the same key and IV.
        /// </summary>
        [Theory]
        [InlineData(EncryptionAlgorithm.Rijndael)]
        [InlineData(EncryptionAlgorithm.AES)]
        public void EncryptorAndDecryptorRoundTrip(EncryptionAlgorithm algorithm)
        {
            // A fixed 256-bit key of bytes 1 to 32, so any failure reproduces.
            byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            var encryptor = new Encryptor(algorithm);
            // The IV from GetAnIV must be passed unchanged to both Encrypt and Decrypt.
            byte[] iv = encryptor.GetAnIV();
            byte[] plain = Encoding.UTF8.GetBytes("Quarterly report: 42");

            byte[] encrypted = encryptor.Encrypt(plain, key, iv);

            Assert.NotEqual(plain, encrypted);
            // Encrypt keeps the key it was given on its Key property.
            Assert.Equal(key, encryptor.Key);
            // A separate Decryptor instance, so the round trip shares nothing with the Encryptor
            // but key and IV.
            Assert.Equal(plain, new Decryptor(algorithm).Decrypt(encrypted, key, iv));
        }

        [Fact]
        public void DecryptingWithAnotherKeyThrowsCPDecryptionException()
        {
            // Two 16-byte keys that differ in every byte; the wrong key must raise the library's
            // own exception rather than return bytes.
            byte[] key = Enumerable.Repeat((byte)7, 16).ToArray();
            byte[] otherKey = Enumerable.Repeat((byte)8, 16).ToArray();
            var encryptor = new Encryptor(EncryptionAlgorithm.Rijndael);
            byte[] iv = encryptor.GetAnIV();
            byte[] encrypted = encryptor.Encrypt(Encoding.UTF8.GetBytes("secret"), key, iv);

            Assert.Throws<CPDecryptionException>(() => new Decryptor(EncryptionAlgorithm.Rijndael).Decrypt(encrypted, otherKey, iv));
        }

        [Fact]
        public void CPPatternFormatsAndParses()
        {
            // ToString puts a fixed prefix and a semicolon before KeyGuid, IV and EncryptedString
            // joined by "[^]"; k1, iv1 and AbC= give the string asserted below.
            string first = new CPPattern { KeyGuid = "k1", IV = "iv1", EncryptedString = "AbC=" }.ToString();
            // This EncryptedString holds the separator itself, so parsing has to split on the
            // first two separators only.
            string second = new CPPattern { KeyGuid = "k2", IV = "iv2", EncryptedString = "x[^]y" }.ToString();

            Assert.Equal("ProtectedByDalroFen15;k1[^]iv1[^]AbC=", first);
            // string.Format goes through ToString, so a pattern can be placed in text directly.
            Assert.Equal("a " + first, string.Format("a {0}", new CPPattern { KeyGuid = "k1", IV = "iv1", EncryptedString = "AbC=" }));
            // The parsing constructor finds the pattern inside markup and stops before the
            // trailing "</p>", leaving EncryptedString as "x[^]y".
            var parsed = new CPPattern("<p>" + second + "</p>");
            Assert.Equal(new[] { "k2", "iv2", "x[^]y" }, new[] { parsed.KeyGuid, parsed.IV, parsed.EncryptedString });

            string text = "a " + first + " b " + second + " c";
            Assert.True(CPPattern.IsProtected(text));
            Assert.False(CPPattern.IsProtected("a plain field"));
            // GetPatterns returns the patterns in the order they occur in the text.
            List<CPPattern> patterns = CPPattern.GetPatterns(text);
            Assert.Equal(new[] { "k1", "k2" }, patterns.Select(p => p.KeyGuid).ToArray());
            Assert.Equal("x[^]y", patterns[1].EncryptedString);
        }

        [Fact]
        public void SecureXDocumentIsSavedAndLoadedUnderTheMek()
        {
            // A MEK has to be in the registry before Save, since the document is encrypted under
            // it.
            NewMek();
            string file = Path.Combine(_folder, "Config", "secure.xml");
            var doc = new SecureXDocument();
            // Non-ASCII text checks that the characters survive encryption and decryption.
            doc.Add(new XElement("root", new XElement("admin", "Jürgen €")));

            doc.Save(file);

            string stored = File.ReadAllText(file);
            // The saved file starts with a readable marker, and no element name shows in it.
            Assert.StartsWith("^^Protected by DalroFen^^", stored);
            Assert.DoesNotContain("admin", stored);
            Assert.Equal("Jürgen €", SecureXDocument.Load(file).Root.Element("admin").Value);
        }

        [Fact]
        public void SecureXDocumentUnderAnotherMekIsNotLoaded()
        {
            NewMek();
            string file = Path.Combine(_folder, "Config", "secure.xml");
            var doc = new SecureXDocument();
            doc.Add(new XElement("root"));
            doc.Save(file);

            // Replaces the MEK, so the file is now under a key the registry no longer holds.
            NewMek();

            // Load throws exactly System.Exception with an "Unable to decrypt" message;
            // Assert.Throws would fail on a subtype.
            Exception e = Assert.Throws<Exception>(() => SecureXDocument.Load(file));
            Assert.Contains("Unable to decrypt", e.Message);
        }

        [Fact]
        public void AccessControlListFileIsWrittenEncryptedAndReadBack()
        {
            const string acls = "<ArrayOfAclDTO><AclDTO><KeyState>Active</KeyState></AclDTO></ArrayOfAclDTO>";

            // Serialize writes Config/acls.cpf under the install folder the constructor set.
            new CPAccessControlList { Data = acls }.Serialize();

            byte[] stored = File.ReadAllBytes(Path.Combine(_folder, "Config", "acls.cpf"));
            Assert.NotEmpty(stored);
            Assert.DoesNotContain("KeyState", Encoding.UTF8.GetString(stored));
            // A new instance is expected to read Data back from the file written above.
            Assert.Equal(acls, new CPAccessControlList().Data);
        }

        [Fact]
        public void WithoutLicenceFileTheEditionIsDemoAndNotValid()
        {
            // The install folder holds only an empty Config folder, so there is no licence file to
            // find.
            var license = new CPLicense();

            Assert.Equal(CPEdition.Demo, license.CurrentEdition);
            Assert.False(license.IsValid());
        }

        [Fact]
        public void MekIsWrittenToAndReadFromTheRegistry()
        {
            byte[] key = NewMek();

            // Index 0 holds the stored key and index 1 the stored IV, both in encrypted form.
            string[] stored = MekRegUtils.mekRegRead();

            Assert.NotEqual("", stored[0]);
            Assert.NotEqual("", stored[1]);
            Assert.DoesNotContain(Convert.ToBase64String(key), stored[0]);
            // Decrypted, the stored key is a fixed prefix, a caret and the Base64 key; the other
            // tests take the part after the first '^' the same way.
            Assert.Equal("This is Decrypted^" + Convert.ToBase64String(key), EncryptDecryptMekCng.DecryptStringAESCng(stored[0]));
        }

        [Fact]
        public void FileIsEncryptedUnderTheMekAndDecryptedBack()
        {
            byte[] key = NewMek();
            // The registry IV decrypts to prefix^Base64, and the text after the first caret is the
            // raw IV.
            string iv = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekIV);
            string plain = Path.Combine(_folder, "plain.txt"), encrypted = plain + ".enc", decrypted = plain + ".dec";
            File.WriteAllText(plain, "Quarterly report: 42");

            // Both file calls report the outcome as a bool.
            Assert.True(EncryptDecryptFileCNG.EncryptFileAesCng(plain, encrypted));
            Assert.True(EncryptDecryptFileCNG.DecryptFileAesCng(encrypted, decrypted));

            Assert.Equal("Quarterly report: 42", File.ReadAllText(decrypted));
            // Decrypting the .enc bytes directly with the MEK and its IV gives the plain text, so
            // the file holds the AES ciphertext with no extra bytes around it.
            byte[] underMek = new Decryptor(EncryptionAlgorithm.AES).Decrypt(File.ReadAllBytes(encrypted), key, Convert.FromBase64String(iv.Substring(iv.IndexOf('^') + 1)));
            Assert.Equal("Quarterly report: 42", Encoding.UTF8.GetString(underMek));
            // A missing source file gives false rather than an exception.
            Assert.False(EncryptDecryptFileCNG.EncryptFileAesCng(Path.Combine(_folder, "missing.txt"), encrypted));
        }

        /// <summary>
        /// Backs up the current MEK for two of three logins and returns the one backup file; Single
        /// fails if the folder holds any other .xml file.
        /// </summary>
        private string BackupForTwoAdmins()
        {
            var logins = new Dictionary<string, string> { { "alice", "Alice-pw1" }, { "bob", "Bob-pw2" }, { "carol", "Carol-pw3" } };
            // The entry listed first gets rank 2 and the second gets rank 1, so the ranks, not
            // dictionary order, decide the Admin1 and Admin2 slots.
            var chosen = new Dictionary<string, int> { { "bob", 2 }, { "alice", 1 } };
            Assert.True(BackupMekCngUtil.MultiEncryptMekCng(logins, chosen, _folder));
            return Directory.GetFiles(_folder, "*.xml").Single();
        }

        [Fact]
        public void MekBackedUpForTwoAdminsIsRestoredWithTheirPasswords()
        {
            NewMek();
            // The full decrypted registry value, prefix included, is what the restore must bring
            // back.
            string mek = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey);
            string file = BackupForTwoAdmins();
            XElement backup = XDocument.Load(file).Root;
            // Admin3 is present but empty, since only two logins were chosen.
            Assert.Equal(new[] { "alice", "bob", "" }, new[] { "Admin1", "Admin2", "Admin3" }.Select(n => backup.Element(n).Value).ToArray());
            // The raw Base64 MEK must not appear anywhere in the backup file.
            Assert.DoesNotContain(mek.Substring(mek.IndexOf('^') + 1), File.ReadAllText(file));

            // A new MEK replaces the backed-up one, so a match afterwards can only come from the
            // restore.
            NewMek();
            // Passwords go in Admin1, Admin2, Admin3 order; the third is empty to match the empty
            // slot.
            string result = RestoreMekCngUtil.RestoreMek(file, "Alice-pw1", "Bob-pw2", "");

            Assert.Equal("The Master Encryption Key was restored.", result);
            Assert.Equal(mek, EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey));
        }

        [Fact]
        public void MekRestoreWithAWrongPasswordIsRefused()
        {
            NewMek();
            string file = BackupForTwoAdmins();
            NewMek();
            string current = EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey);

            // The second password belongs to the login that was not chosen, so the restore must
            // refuse.
            string result = RestoreMekCngUtil.RestoreMek(file, "Alice-pw1", "Carol-pw3", "");

            Assert.Equal("The passwords are not correct. The Master Encryption Key was not restored.", result);
            // A refused restore leaves the current MEK as it was.
            Assert.Equal(current, EncryptDecryptMekCng.DecryptStringAESCng(CPRegistry.MekKey));
        }
    }
}
