using System;

namespace UpdaterApp.Exceptions
{
    /// <summary>
    /// The engineering page's choices make no update that exists.
    /// </summary>
    public class ProcedureNotExistsException : Exception
    {
        public ProcedureNotExistsException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The software and flash CPUs differ.
    /// </summary>
    public class CPUIncorrectException : Exception
    {
        public CPUIncorrectException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The flash CPU has no such bank.
    /// </summary>
    public class FlashBankIncorrectException : Exception
    {
        public FlashBankIncorrectException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The EEPROM and flash modes differ.
    /// </summary>
    public class ModeIncorrectException : Exception
    {
        public ModeIncorrectException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The EEPROM protocol cannot be combined with flash.
    /// </summary>
    public class EEPProtocolIncorrectException : Exception
    {
        public EEPProtocolIncorrectException(string message) : base(message)
        {
        }
    }
}
