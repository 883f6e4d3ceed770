namespace Security.Cryptography
{
    /// <summary>
    /// Specifies the padding mode used for asymmetric cryptographic operations.
    /// </summary>
    public enum AsymmetricPaddingMode
    {
        /// <summary>
        /// Specifies that no dedicated padding mode be used for asymmetric cryptographic operations.
        /// </summary>
        None = 1,
        /// <summary>
        /// Specifies PKCS #1 v1.5 padding for asymmetric cryptographic operations.
        /// </summary>
        Pkcs1 = 2,
        /// <summary>
        /// Specifies Optimal Asymmetric Encryption Padding (OAEP) for asymmetric cryptographic operations.
        /// </summary>
        Oaep = 4,
        /// <summary>
        /// Specifies PKCS #1 v2.1 padding for asymmetric cryptographic operations.
        /// </summary>
        Pss = 8,
    }
}
