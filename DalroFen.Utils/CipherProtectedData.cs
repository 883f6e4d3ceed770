/*
 * Wraps DPAPI: Protect and UnProtect call ProtectedData with machine scope and a fixed extra
 * entropy, so data can only be unprotected on the same machine with that same entropy. Each
 * instance holds one byte array given at construction. A CryptographicException is logged under
 * CommonLibraries, and the method then returns null instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using DalroFen.Utils.Log;

namespace DalroFen.Utils
{
    public class CipherProtectedData
    {
        private readonly byte[] _data;

        private readonly byte[] _additionalEntropy = Encoding.Default.GetBytes("Three cheers for DalroFenKM");

        public CipherProtectedData(byte[] data)
        {
            _data = data;
        }

        public byte[] Protect()
        {
            try
            {
                return ProtectedData.Protect(_data, _additionalEntropy, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException ex)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "CipherProtectedData:Protect", ex.ToString());
                return null;
            }
        }

        public byte[] UnProtect()
        {
            try
            {
                return ProtectedData.Unprotect(_data, _additionalEntropy, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException ex)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "CipherProtectedData:Unprotect", ex.ToString());
                return null;
            }
        }
    }
}
