/*
 * Thrown by CommandLineManager for an unknown option or a missing required argument.
 */
using System;

namespace appupdatercommon.utilities
{
    public class CommandLineException : Exception
    {
        public CommandLineException(string message)
            : base(message)
        {
        }
    }
}
