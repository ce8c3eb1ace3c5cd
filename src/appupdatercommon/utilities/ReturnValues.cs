/*
 * Negative result codes named for command-line and incompatible-argument failures.
 */
namespace appupdatercommon.utilities
{
    public enum ReturnValues
    {
        CommandLine = -13,
        IncompatibleArguments = -14
    }
}
