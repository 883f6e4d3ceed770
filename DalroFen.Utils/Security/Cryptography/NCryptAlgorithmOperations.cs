using System;

namespace Security.Cryptography
{
    /// <summary>
    /// Specifies the set of operations that an algorithm can support.
    /// </summary>
    [Flags]
    public enum NCryptAlgorithmOperations
    {
        /// <summary>
        /// No operations.
        /// </summary>
        None = 0x00000000,
        /// <summary>
        /// Cipher.
        /// </summary>
        Cipher = 0x00000001,
        /// <summary>
        /// Hashing.
        /// </summary>
        Hash = 0x00000002,
        /// <summary>
        /// Asymmetric encryption and decryption.
        /// </summary>
        AsymmetricEncryption = 0x00000004,
        /// <summary>
        /// Secret agreement.
        /// </summary>
        SecretAgreement = 0x00000008,
        /// <summary>
        /// Signing.
        /// </summary>
        Signature = 0x00000010,
        /// <summary>
        /// Random number generation.
        /// </summary>
        RandomNumberGeneration = 0x00000020,
    }
}
