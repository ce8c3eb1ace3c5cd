/*
 * Bit flags choosing which prompts to show. Check shares Select's bit and both failure aliases
 * share Failure's, so they cannot be told apart. Default sets all seven distinct bits, 0x7F.
 */
using System;

namespace appupdatercore.models
{
    [Flags]
    public enum Prompts
    {
        Select = 0x0001,
        Check = Select,
        Download = 0x0002,
        Install = 0x0004,
        Finished = 0x0008,
        NoUpdate = 0x0010,
        WindowsUpdate = 0x0020,
        Failure = 0x0040,
        RulesFailure = Failure,
        DownloadFailure = Failure,
        Default = Select | Download | Install | Finished | NoUpdate | WindowsUpdate | Failure,
    }
}
