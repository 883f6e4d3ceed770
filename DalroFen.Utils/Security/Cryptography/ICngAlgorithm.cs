using System.Security.Cryptography;

namespace Security.Cryptography
{
    /// <summary>
    /// Provides an object representation of a cryptographic algorithm, using the Cryptography API: Next Generation (CNG)
    /// interface.
    /// </summary>
    public interface ICngAlgorithm
    {
        /// <summary>
        /// Gets the <see cref="CngProvider"/> for the cryptographic algorithm.
        /// </summary>
        CngProvider Provider { get; }
    }
}
