using Security.Cryptography;

namespace VelsaLin.Util
{
    /// <summary>
    /// Makes the provider whose key and IV become a new Master Encryption Key.
    /// </summary>
    public static class GenAesKey
    {
        public static AesCngProvider AesKey()
        {
            AesCngProvider aes = new AesCngProvider();
            aes.KeySize = 256;
            return aes;
        }
    }
}
