using System.Collections.Generic;

namespace appupdatercommon.utilities
{
    /// <summary>
    /// Holds the options the program accepts and the ones given on its command line.
    /// An option is given as -short or -long.
    /// </summary>
    public class CommandLineManager
    {
        private readonly List<CommandLineOption> _specifications = new List<CommandLineOption>();
        private readonly List<CommandLineOption> _given = new List<CommandLineOption>();

        public void AddOptionToSpecifications(CommandLineOption option)
        {
            _specifications.Add(option);
        }

        public void InitializeArguments(string[] args)
        {
            _given.Clear();
            for (int i = 0; i < args.Length; i++)
            {
                CommandLineOption option = FindSpecification(args[i]);
                if (option == null)
                {
                    throw new CommandLineException("Unknown option: " + args[i]);
                }

                // True when another argument follows and it does not name a known option. An
                // Optional option takes it as its argument only in that case.
                bool nextIsArgument = i + 1 < args.Length && FindSpecification(args[i + 1]) == null;
                // A Required option takes whatever follows, even text that names another option.
                // It fails only when it is the last argument.
                if (option.ArgumentRequirement == CommandLineOption.ArgumentRequirements.Required && i + 1 >= args.Length)
                {
                    throw new CommandLineException("Option " + args[i] + " requires an argument");
                }
                if (option.ArgumentRequirement == CommandLineOption.ArgumentRequirements.Required
                    || (option.ArgumentRequirement == CommandLineOption.ArgumentRequirements.Optional && nextIsArgument))
                {
                    // The pre-increment skips the consumed argument. For example, {"-lang","de"}
                    // with lang Required stores "de" and ends the loop.
                    option.Argument = args[++i];
                }
                // The stored object is the specification itself, so Argument is kept on it. An
                // option given twice appears twice in the list, and the later argument wins.
                _given.Add(option);
            }

            // Every given pair is compared in both orders, an option with itself included. The
            // message names the two options by their short names.
            foreach (CommandLineOption option in _given)
            {
                foreach (CommandLineOption other in _given)
                {
                    if (option.IncompatibleOptions.Contains(other.ShortName) || option.IncompatibleOptions.Contains(other.LongName))
                    {
                        throw new IncompatibleCommandLineOptionsException("Option -" + option.ShortName + " cannot be used with -" + other.ShortName);
                    }
                }
            }
        }

        public bool HasGivenOption(string name)
        {
            return GetGivenOptionFromString(name) != null;
        }

        public CommandLineOption GetGivenOptionFromString(string name)
        {
            return _given.Find(option => option.IsNamed(name));
        }

        private CommandLineOption FindSpecification(string arg)
        {
            // A name needs a leading '-' and at least one character after it. A bare "-" or text
            // without the dash is not an option.
            if (string.IsNullOrEmpty(arg) || arg.Length < 2 || arg[0] != '-')
            {
                return null;
            }
            string name = arg.Substring(1);
            return _specifications.Find(option => option.IsNamed(name));
        }
    }
}
