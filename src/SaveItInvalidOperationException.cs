/*
 * Exception SaveContext throws when a save call cannot be carried out.
 */
using System;

namespace SaveIt
{
    public class SaveItInvalidOperationException : Exception
    {
        public SaveItInvalidOperationException(string message) : base(message)
        {
        }
    }
}
