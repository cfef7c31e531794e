/*
 * Declares the library's application exception, with the usual four constructors, and an abstract
 * base whose ToString returns an empty string.
 */
using System;
using System.Runtime.Serialization;

namespace RalvaVel.CNC
{
    public class TaldarenNcException : ApplicationException
    {
        public TaldarenNcException() : base("TALDAREN NC Exception")
        {
        }

        public TaldarenNcException(string new_message) : base(new_message)
        {
        }

        public TaldarenNcException(string new_message, Exception inner_exception) : base(new_message, inner_exception)
        {
        }

        /// <summary>
        /// Constructor used when the exception is deserialized.
        /// </summary>
        public TaldarenNcException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public abstract class CExceptionInfo
    {
        protected CExceptionInfo()
        {
        }

        /// <summary>
        /// Returns "" unless a derived class overrides it.
        /// </summary>
        public override string ToString()
        {
            string str = "";
            return str;
        }
    }
}
