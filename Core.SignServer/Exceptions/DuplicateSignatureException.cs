using System;

namespace Core.SignServer.Exceptions
{
    /// <summary>
    /// Thrown when the signature field to create already exists in the document.
    /// </summary>
    public class DuplicateSignatureException : Exception
    {
        public DuplicateSignatureException(ArgumentException inner) : base(inner.Message, inner)
        {
        }
    }
}
