using System;
using System.IO;
using DataProtocol.Communication;
using DataProtocol.Exceptions;

namespace DataProtocol.Updater
{
    /// <summary>
    /// Base of the per-protocol updaters: each step logs through the logger, and a DUAException
    /// (or a file that cannot be written) ends the step as failed with its message logged.
    /// </summary>
    public abstract class CUpdaterBase
    {
        protected readonly CLogger Logger;

        protected CUpdaterBase(CLogger logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// Runs one step and logs whether it succeeded.
        /// </summary>
        protected bool RunStep(Func<bool> step)
        {
            bool result;
            try
            {
                result = step();
            }
            catch (Exception ex) when (ex is DUAException || ex is IOException)
            {
                Logger.Log(this, "UP_Error", ex.Message);
                result = false;
            }
            Logger.Log(this, result ? "UP_StepDone" : "UP_StepFailed");
            return result;
        }

        /// <summary>
        /// Turns a failed protocol call into a DUAException that names the call.
        /// </summary>
        protected static void Check(E_RESULT result, string call)
        {
            if (result != E_RESULT.OK)
            {
                throw new DUAException(call + ": " + result);
            }
        }

        protected static string Hex(uint value)
        {
            return "0x" + value.ToString("X4");
        }

        /// <summary>
        /// Logs both checksums and tells whether they are equal.
        /// </summary>
        protected bool CompareChecksum(uint device, uint file)
        {
            Logger.Log(this, "UP_Checksum", Hex(device), Hex(file));
            if (device != file)
            {
                Logger.Log(this, "UP_ChecksumMismatch");
                return false;
            }
            return true;
        }
    }
}
