/*
 * Stores and reads a key and IV pair through CPRegistry, writing each value as the output of
 * EncryptDecryptMekCng.EncryptStringAESCng; write failures are logged to FileLog and reported as
 * false.
 */
using DalroFen.Utils.Log;
using System;

namespace DalroFen.Utils.MEK
{
    public class MekRegUtils
    {
        // Function to read the MEK from registry
        // The mission is to read the Registry and return the key and IV in a string array
        public static string[]  mekRegRead()
        {
            // Both slots stay empty unless both registry values are non-empty; the values are
            // returned as stored, with no decryption here.
            string[] KeyAndIV = { "", "" };
 
            if (!string.IsNullOrEmpty(CPRegistry.MekKey) && !string.IsNullOrEmpty(CPRegistry.MekIV))
            {
                KeyAndIV[0] = CPRegistry.MekKey;
                KeyAndIV[1] = CPRegistry.MekIV;
            }
            return KeyAndIV;
        }

        // Function to update the MEK
        public static bool mekRegWrite(byte[] aesKey, byte[] aesIV)
        {
            try {
                // Each value is a fixed text prefix ending in '^' followed by Base64; the key is
                // written first, so a failure on the IV leaves the new key stored while false is
                // returned.
                CPRegistry.MekKey = EncryptDecryptMekCng.EncryptStringAESCng("This is Decrypted^" + Convert.ToBase64String(aesKey));
                CPRegistry.MekIV = EncryptDecryptMekCng.EncryptStringAESCng("This is Decrypted^" + Convert.ToBase64String(aesIV));
            }
            catch (Exception mekRegWriteError)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "MekRegUtils", mekRegWriteError.ToString());
                return false;
            }
            return true;
        }

        // Self-healing code
        public static bool RestoreMek(string mek)
        {
            try
            {
                // Writes only the key, encrypting mek as given with no prefix added.
                CPRegistry.MekKey = EncryptDecryptMekCng.EncryptStringAESCng(mek);
                return true;
            }
            catch (Exception MekHealingError)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "MekRegUtils", MekHealingError.ToString());
                return false;
            }
         }
     }
  }
