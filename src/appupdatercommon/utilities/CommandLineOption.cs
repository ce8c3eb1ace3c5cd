/*
 * Describes one command-line option: its short and long names, the names it cannot be combined
 * with, and whether it takes an argument. After parsing, Argument holds the value that was given.
 */
using System.Collections.Generic;

namespace appupdatercommon.utilities
{
    public class CommandLineOption
    {
        public enum ArgumentRequirements
        {
            None,
            Optional,
            Required
        }

        public CommandLineOption(string shortName, string longName, string description)
        {
            ShortName = shortName;
            LongName = longName;
            // A new option has no incompatibilities, takes no argument and is hidden from help
            // until the caller changes these.
            IncompatibleOptions = new List<string>();
            ArgumentRequirement = ArgumentRequirements.None;
        }

        public string ShortName { get; private set; }
        public string LongName { get; private set; }
        public bool ShowInHelp { get; set; }
        public List<string> IncompatibleOptions { get; set; }
        public ArgumentRequirements ArgumentRequirement { get; set; }
        public string Argument { get; set; }

        /// <summary>
        /// This is an exact, case-sensitive match against either name, without the leading dash.
        /// </summary>
        internal bool IsNamed(string name)
        {
            return name == ShortName || name == LongName;
        }
    }
}
