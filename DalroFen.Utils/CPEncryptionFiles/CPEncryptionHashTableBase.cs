/*
 * Base for encrypted files whose content is a Hashtable. GetDataToSerialize turns Data into bytes
 * with BinaryFormatter, and GetObject turns the bytes from Deserialize back into a Hashtable
 * through a binder that admits only a short list of types. UpdateKeyPair changes Data in memory
 * and does not write the file itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
namespace DalroFen.Utils.CPEncryptionFiles
{
    public abstract class CPEncryptionHashTableBase : CpEncryptionFileBase<Hashtable>
    {
        protected override Hashtable GetObject()
        {
            var table = new Hashtable();
            var dataBytes = Deserialize();

            // A null result leaves the empty table in place, so callers get an empty Hashtable
            // rather than null.
            if (dataBytes != null)
            {
                using (var memory = new MemoryStream(dataBytes))
                {
                    // The binder is consulted for each type the stream names, and any type outside
                    // its list makes deserialization throw SerializationException.
                    var formatter = new BinaryFormatter { Binder = new HashtableBinder() };
                    table = (Hashtable) formatter.Deserialize(memory);
                }
            }

            return table;
        }

        public void UpdateKeyPair(KeyValuePair<string, string> keypair)
        {
            // Upsert: if key "a" is already present its value is overwritten, otherwise it is
            // added, so Add never meets a duplicate key.
            if (Data.ContainsKey(keypair.Key))
            {
                Data[keypair.Key] = keypair.Value;
            }
            else
            {
                Data.Add(keypair.Key, keypair.Value);
            }
        }

        protected override byte[] GetDataToSerialize()
        {
            using (var memory = new MemoryStream())
            {
                var bf = new BinaryFormatter();
                bf.Serialize(memory, Data);
                return memory.ToArray();
            }
        }

        private sealed class HashtableBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError set to false, an unknown type name yields null, which falls
                // through to the exception below.
                var type = Type.GetType(typeName + ", " + assemblyName, false);
                // Accepted are Hashtable itself, strings, object and string arrays, and primitive
                // types such as int or bool.
                if (type != null &&
                    (type == typeof(Hashtable) || type == typeof(string) || type == typeof(object[]) ||
                     type == typeof(string[]) || type.IsPrimitive))
                {
                    return type;
                }

                throw new SerializationException("Unexpected type in data file: " + typeName);
            }
        }

    }
}
