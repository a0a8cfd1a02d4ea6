using System;

namespace UpdaterFacade.Helper
{
    /// <summary>
    /// A file that exists but cannot be parsed. FileName is the E_ExceptionFiles name of its box.
    /// </summary>
    public class ParseFileException : Exception
    {
        public string FileName { get; private set; }

        public ParseFileException(string message, string fileName, Exception innerException) : base(message, innerException)
        {
            FileName = fileName;
        }
    }
}
