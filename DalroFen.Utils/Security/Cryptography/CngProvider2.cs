/*
 * Exposes one cached CngProvider for the "Microsoft Primitive Provider" name, built on the first
 * read of the property and then returned from a static field on every later read.
 */
using System.Security.Cryptography;

namespace Security.Cryptography
{
    public static class CngProvider2
    {
        private static CngProvider s_primitiveAlgorithmProvider;

        /// <summary>
        /// The Microsoft primitive algorithm provider, created on first use.
        /// </summary>
        public static CngProvider MicrosoftPrimitiveAlgorithmProvider
        {
            get
            {
                if (s_primitiveAlgorithmProvider == null)
                {
                    s_primitiveAlgorithmProvider = new CngProvider("Microsoft Primitive Provider");
                }

                return s_primitiveAlgorithmProvider;
            }
        }
    }
}
