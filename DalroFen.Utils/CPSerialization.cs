/*
 * Extension helpers that turn an object into XML text and back with XmlSerializer. Null or empty
 * input maps to string.Empty or default(T) without calling the serializer.
 */
using System.IO;
using System.Xml.Serialization;

namespace DalroFen.Utils
{
    public static class CPSerialization
    {
        public static string Serialize2String<T>(this T data) where T : class
        {
            if (data == null)
            {
                return string.Empty;
            }

            using (StringWriter destination = new StringWriter())
            {
                // The serializer is built for the static type T, not for data's runtime type.
                XmlSerializer ser = new XmlSerializer(typeof(T));
                ser.Serialize(destination, data);
                return destination.ToString();
            }
        }

        public static T DeserializeFromString<T>(string xmlString)
        {
            if (string.IsNullOrEmpty(xmlString))
            {
                return default(T);
            }

            // The finally disposes the reader whether Deserialize succeeds or throws.
            StringReader sr = new StringReader(xmlString);
            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(T));

                return (T)deserializer.Deserialize(sr);
            }
            finally
            {
                if (sr != null) { sr.Dispose(); }
            }
        }
    }
}
