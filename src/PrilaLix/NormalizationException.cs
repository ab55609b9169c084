/*
 * Exception with an optional message and nothing added to the base Exception.
 */
using System;

namespace PrilaLix
{
    public class NormalizationException : Exception
    {
        public NormalizationException()
        {
        }

        public NormalizationException(string error) : base(error)
        {
        }
    }
}
