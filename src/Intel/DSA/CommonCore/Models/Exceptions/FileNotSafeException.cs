/*
 * Exception that carries a message only, with no inner exception.
 */
using System;

namespace Intel.DSA.CommonCore.Models.Exceptions
{
    public class FileNotSafeException : Exception
    {
        public FileNotSafeException(string message) : base(message) { }
    }
}
