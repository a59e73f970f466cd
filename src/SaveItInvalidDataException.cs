using System;

namespace SaveIt
{
    /// <summary>
    /// Exception that is thrown for invalid data while loading.
    /// </summary>
    public class SaveItInvalidDataException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the SaveItInvalidDataException class.
        /// </summary>
        /// <param name="message">The message.</param>
        public SaveItInvalidDataException(string message) : base(message)
        {
        }
    }
}
