/*
 * Declares two exception types that carry only a message, which each constructor passes unchanged
 * to Exception.
 */
using System;

namespace EllaNex.SerialLoader
{
    public class VerifierException : Exception
    {
        public VerifierException(string message)
            : base(message)
        {
        }
    }

    public class LoaderException : Exception
    {
        public LoaderException(string message)
            : base(message)
        {
        }
    }
}
