/*
 * An exception type that carries only a message and nothing else.
 */
using System;

namespace DalroFen.Utils
{
    public class CPException : Exception
    {
        public CPException(string message) : base(message)
        {
        }
    }
}
