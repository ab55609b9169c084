/*
 * A FileLoadException subtype whose constructors each pass the message, file name and inner
 * exception through to the base class unchanged.
 */
using System;
using System.IO;

namespace PrilaLix
{
    public class LorlemexFileException : FileLoadException
    {
        public LorlemexFileException()
        {
        }

        public LorlemexFileException(string message) : base(message)
        {
        }

        public LorlemexFileException(string message, Exception inner) : base(message, inner)
        {
        }

        public LorlemexFileException(string message, string filename, Exception inner) : base(message, filename, inner)
        {
        }

        public LorlemexFileException(string message, string filename) : base(message, filename)
        {
        }
    }
}
