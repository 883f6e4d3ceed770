/*
 * Exception for an invalid or out-of-range argument that derives from SystemException and can
 * carry the parameter name, which it appends to Message and keeps across serialization.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Security.Cryptography {
    [Serializable]
    [ComVisible(true)]
    public class ArgumentExceptionUtil : SystemException
    {
        // Fields
        private const int Result = -2147024809;
        private readonly string param_name;

        // Methods
        public ArgumentExceptionUtil() : base("Value does not fall within the expected range.")
        {
            // Every public constructor sets the same fixed HResult; the serialization constructor
            // relies on the base to restore it.
            base.HResult = Result;
        }

        public ArgumentExceptionUtil(string message) : base(message)
        {
            base.HResult = Result;
        }

        public ArgumentExceptionUtil(string message, Exception innerException) : base(message, innerException)
        {
            base.HResult = Result;
        }

        public ArgumentExceptionUtil(string message, string paramName) : base(message)
        {
            this.param_name = paramName;
            base.HResult = Result;
        }

        public ArgumentExceptionUtil(string message, string paramName, Exception innerException) : base(message, innerException)
        {
            this.param_name = paramName;
            base.HResult = Result;
        }

        protected ArgumentExceptionUtil(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads the name that GetObjectData stored under "ParamName"; both sides must use the
            // same key.
            this.param_name = info.GetString("ParamName");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Uses the virtual ParamName, so a subclass override is what gets serialized.
            info.AddValue("ParamName", this.ParamName);
        }

        // Properties
        public override string Message
        {
            get
            {
                // A null or empty ParamName leaves the base message unchanged; otherwise the name
                // follows on a new line, e.g. "Bad value" and "id" give "Bad value", a newline,
                // then "id".
                if ((this.ParamName != null) && (this.ParamName.Length != 0))
                {
                    return (base.Message + Environment.NewLine + this.ParamName);
                }
                return base.Message;
            }
        }

        public virtual string ParamName
        {
            get
            {
                return this.param_name;
            }
        }
    }
}
