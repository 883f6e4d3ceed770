/*
 * Hands out CngAlgorithm objects named "AES" and "RSA" from lazily filled static fields, so later
 * reads reuse the first instance.
 */
namespace Security.Cryptography
{
    using System.Security.Cryptography;

    public static class CngAlgorithm2
    {
        private static CngAlgorithm s_aes = null;
        private static CngAlgorithm s_rsa = null;

        public static CngAlgorithm Aes
        {
            get
            {
                // There is no lock here, so racing first reads may each build an instance, and
                // these compare equal by name.
                if (s_aes == null)
                {
                    s_aes = new CngAlgorithm("AES");
                }
                return s_aes;
            }
        }

        public static CngAlgorithm Rsa
        {
            get
            {
                if (s_rsa == null)
                {
                    s_rsa = new CngAlgorithm("RSA");
                }
                return s_rsa;
            }
        }
    }
}
