/*
 * Presents an Aes object whose key, IV, mode, padding and transforms all go to one inner Aes,
 * chosen once in the constructor.
 */
namespace Security.Cryptography
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// AES through CNG: the work is done by the framework's AesCng (bcrypt.dll). Where CNG is
    /// missing (Mono has no AesCng and no bcrypt/ncrypt DLLs; Windows before Vista), the same
    /// AES work is done by the managed implementation.
    /// </summary>
    public class AesCngProvider : Aes, ICngSymmetricAlgorithm
    {
        private readonly Aes m_aes;

        public AesCngProvider()
        {
            try
            {
                m_aes = new AesCng();
            }
            catch (Exception e) when (e is NotImplementedException || e is PlatformNotSupportedException)
            {
                // Only NotImplementedException and PlatformNotSupportedException lead here; any
                // other error from AesCng propagates out of the constructor.
                m_aes = new AesManaged();
            }
        }

        public CngProvider Provider
        {
            // The value is fixed whichever implementation m_aes is; the getter does not consult
            // it.
            get { return CngProvider2.MicrosoftPrimitiveAlgorithmProvider; }
        }

        public CngChainMode CngMode
        {
            // The casts rely on equal numeric values. A Mode with no CngChainMode member, such as
            // OFB (3), comes back as an unnamed value.
            get { return (CngChainMode)Mode; }
            set { Mode = (CipherMode)value; }
        }

        public override byte[] Key
        {
            get { return m_aes.Key; }
            set { m_aes.Key = value; }
        }

        public override int KeySize
        {
            get { return m_aes.KeySize; }
            set { m_aes.KeySize = value; }
        }

        public override byte[] IV
        {
            get { return m_aes.IV; }
            set { m_aes.IV = value; }
        }

        public override CipherMode Mode
        {
            get { return m_aes.Mode; }
            set { m_aes.Mode = value; }
        }

        public override PaddingMode Padding
        {
            get { return m_aes.Padding; }
            set { m_aes.Padding = value; }
        }

        /// <summary>
        /// The base class's parameterless CreateEncryptor and CreateDecryptor call these overloads
        /// with Key and IV. Those are m_aes's values, so a key made by GenerateKey is the one used.
        /// </summary>
        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return m_aes.CreateEncryptor(rgbKey, rgbIV);
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return m_aes.CreateDecryptor(rgbKey, rgbIV);
        }

        public override void GenerateKey()
        {
            m_aes.GenerateKey();
        }

        public override void GenerateIV()
        {
            m_aes.GenerateIV();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The inner Aes is owned by this wrapper and is released with it.
                m_aes.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
