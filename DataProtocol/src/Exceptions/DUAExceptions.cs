/*
 * Defines the protocol error types, each carrying only a message and all derived from
 * DUAException. CUpdaterBase.RunStep therefore catches any of them, logs its message and ends the
 * step as failed.
 */
using System;

namespace DataProtocol.Exceptions
{
    /// <summary>
    /// Base of every error a protocol raises.
    /// </summary>
    public class DUAException : Exception
    {
        /// <summary>
        /// No inner exception is kept. CUpdaterBase.Check throws this base type itself, with the
        /// failed call's name and its E_RESULT, e.g. "CleanUp: TIMEOUT".
        /// </summary>
        public DUAException(string message) : base(message)
        {
        }
    }

    public class DUACanNotReadResponseException : DUAException
    {
        public DUACanNotReadResponseException(string message) : base(message)
        {
        }
    }

    public class DUASendCommandException : DUAException
    {
        public DUASendCommandException(string message) : base(message)
        {
        }
    }

    public class DUACommandException : DUAException
    {
        public DUACommandException(string message) : base(message)
        {
        }
    }

    public class DUACmdCommunicationException : DUAException
    {
        public DUACmdCommunicationException(string message) : base(message)
        {
        }
    }

    public class DUAGetResponseException : DUAException
    {
        public DUAGetResponseException(string message) : base(message)
        {
        }
    }

    public class DUAChecksumException : DUAException
    {
        public DUAChecksumException(string message) : base(message)
        {
        }
    }

    public class DUAInvalidInputException : DUAException
    {
        public DUAInvalidInputException(string message) : base(message)
        {
        }
    }
}
