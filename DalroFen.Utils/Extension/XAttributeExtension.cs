/*
 * Converts attribute values to typed values. Primitives go through XAttribute's explicit
 * operators, and the product's enums through one Enum.Parse helper.
 */
using System;
using System.Xml.Linq;

namespace DalroFen.Utils.Extension
{
    /// <summary>
    /// Reads the XML stores' attribute values as written by XAttribute (XmlConvert forms; enums by
    /// name). A missing attribute (null) throws.
    /// </summary>
    public static class XAttributeExtension
    {
        public static int ToInt(this XAttribute attribute)
        {
            return (int)attribute;
        }

        /// <summary>
        /// The value is read with XmlDateTimeSerializationMode.RoundtripKind, so a trailing Z gives
        /// a UTC time.
        /// </summary>
        public static DateTime ToDateTime(this XAttribute attribute)
        {
            return (DateTime)attribute;
        }

        /// <summary>
        /// XmlConvert accepts true, false, 1 and 0 after trimming; any other text throws
        /// FormatException.
        /// </summary>
        public static bool ToBoolean(this XAttribute attribute)
        {
            return (bool)attribute;
        }

        public static Guid ToGuid(this XAttribute attribute)
        {
            return (Guid)attribute;
        }

        public static KeyState ToKeyState(this XAttribute attribute)
        {
            return ToEnum<KeyState>(attribute);
        }

        public static AccessControlListType ToAccessControlListType(this XAttribute attribute)
        {
            return ToEnum<AccessControlListType>(attribute);
        }

        public static AccessControlPolicyType ToAccessControlPolicyType(this XAttribute attribute)
        {
            return ToEnum<AccessControlPolicyType>(attribute);
        }

        public static DataSourceType ToDataSourceType(this XAttribute attribute)
        {
            return ToEnum<DataSourceType>(attribute);
        }

        /// <summary>
        /// Enum.Parse is case-sensitive and also takes a numeric string, so "7" yields 7 even when
        /// no member has that value. An unknown name throws ArgumentException.
        /// </summary>
        private static T ToEnum<T>(XAttribute attribute)
        {
            return (T)Enum.Parse(typeof(T), attribute.Value);
        }
    }
}
