/*
 * Thrown by CommandLineManager.InitializeArguments when two given options are declared
 * incompatible with each other.
 */
using System;

namespace appupdatercommon.utilities
{
    public class IncompatibleCommandLineOptionsException : Exception
    {
        public IncompatibleCommandLineOptionsException(string message)
            : base(message)
        {
        }
    }
}
