/*
 * Symmetric cipher choices numbered from 1, so 0 matches none.
 */
namespace DalroFen.Utils.Crypt
{
    public enum EncryptionAlgorithm
    {
        Des = 1,
        Rc2 = 2,
        Rijndael = 3,
        TripleDes = 4,
        AES = 5
    }
}
