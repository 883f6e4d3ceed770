using System.Security.Cryptography;

namespace Security.Cryptography
{
    /// <summary>
    /// Provides an object representation of a symmetric cryptographic algorithm by using the Cryptography API:
    /// Next Generation (CNG) interface.
    /// </summary>
    public interface ICngSymmetricAlgorithm : ICngAlgorithm
    {
        /// <summary>
        /// Gets or sets the block cipher mode of operations.
        /// </summary>
        CngChainMode CngMode { get; set; }
    }
}
