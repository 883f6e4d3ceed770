namespace Security.Cryptography
{
    /// <summary>
    /// Block cipher chaining modes of CNG. The values are those of the matching CipherMode members.
    /// </summary>
    public enum CngChainMode
    {
        Cbc = 1,
        Ecb = 2,
        Cfb = 4
    }
}
