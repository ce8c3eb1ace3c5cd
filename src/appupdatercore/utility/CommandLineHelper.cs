/*
 * Defines the updater's command-line options and turns raw process arguments into input for a
 * CommandLineManager. InitCommandLineManager gives the manager its option specifications, and
 * ParseArguments passes it the arguments. When the first argument lacks a leading dash,
 * ParseArguments first rewrites the semicolon-separated legacy form into dash-prefixed tokens. A
 * CommandLineException or IncompatibleCommandLineOptionsException from the manager is logged and
 * turned into a ReturnValues code instead of propagating.
 */
using appupdatercommon.utilities;
using appupdatercore.models;
using System;
using System.Collections.Generic;
using System.Text;

namespace appupdatercore.utility
{
    public class CommandLineHelper
    {
        /// <summary>
        /// Returns 0 for an empty array without calling the manager at all. Otherwise it returns 0
        /// after a successful InitializeArguments, or the matching ReturnValues code after logging
        /// the error. Exceptions of any other type are not caught and reach the caller.
        /// </summary>
        public static int ParseArguments(CommandLineManager manager, string[] args)
        {
            if (args.Length == 0)
            {
                return 0;
            }

            string[] arguments;
            // A first argument without a leading dash marks the legacy semicolon form, for example
            // "c;123" instead of "-c 123".
            if (args.Length != 0 && !args[0].StartsWith("-"))
            {
                arguments = TranslateCommandLineArguments(args);
            }
            else
            {
                arguments = args;
            }

            try
            {
                manager.InitializeArguments(arguments);
            }
            catch (CommandLineException ex)
            {
                // The whole exception text, stack trace included, goes to the log before the error
                // code is returned.
                Logger.Instance.Error(ex.ToString());
                return (int)ReturnValues.CommandLine;
            }
            catch (IncompatibleCommandLineOptionsException ex)
            {
                Logger.Instance.Error(ex.ToString());
                return (int)ReturnValues.IncompatibleArguments;
            }

            return 0;
        }

        /// <summary>
        /// Rebuilds the legacy form as option tokens. The arguments are joined with single spaces,
        /// so a name split by the shell comes back whole, and then split on semicolons. Field 0
        /// holds dash-separated options, field 1 the value for the first option, field 2 a name,
        /// field 3 a path and field 4 a show flag; further fields are ignored. For ["c;123;My",
        /// "App;C:\x;true"] the text is "c;123;My App;C:\x;true" and the result is -c, 123, -name,
        /// My App, -path, C:\x, -show.
        /// </summary>
        private static string[] TranslateCommandLineArguments(IEnumerable<string> args)
        {
            List<string> arguments = new List<string>();
            string text = "";
            foreach (string arg in args)
            {
                text += (text.Length > 0 ? " " : "") + arg;
            }
            string[] fields = text.Split(';');
            // Each dash-separated piece becomes its own option, so "c-m" gives -c and -m; an empty
            // field 0 gives a lone "-".
            foreach (string option in fields[0].Split('-'))
            {
                arguments.Add("-" + option);
            }
            if (fields.Length >= 2)
            {
                // Inserting at index 1 puts the value right after the first option, so "c-m;123"
                // becomes -c, 123, -m and the value belongs to -c.
                arguments.Insert(1, fields[1]);
            }
            // An empty field, or one made of just two quote characters, counts as absent and adds
            // no -name.
            if (fields.Length >= 3 && !string.IsNullOrEmpty(fields[2]) && fields[2] != "\"\"")
            {
                arguments.Add("-name");
                arguments.Add(fields[2]);
            }
            // The path field follows the same absent-value rule.
            if (fields.Length >= 4 && !string.IsNullOrEmpty(fields[3]) && fields[3] != "\"\"")
            {
                arguments.Add("-path");
                arguments.Add(fields[3]);
            }
            // Only a fifth field equal to "true", compared case-insensitively, adds -show; any
            // other text adds nothing.
            if (fields.Length > 4 && fields[4].ToLowerInvariant() == "true")
            {
                arguments.Add("-show");
            }
            return arguments.ToArray();
        }

        /// <summary>
        /// Registers every option the updater accepts. Each CommandLineOption gets a short name, a
        /// long name and a help text. ShowInHelp says whether it is listed in help, and
        /// ArgumentRequirement whether a value must, may or must not follow it. IncompatibleOptions
        /// lists the short names it may not be combined with.
        /// </summary>
        public static void InitCommandLineManager(CommandLineManager manager)
        {
            // The action options c, d, h, r, x, i, auluac and debugui each list the other seven as
            // incompatible, which makes them mutually exclusive. A new action needs an entry in
            // each of these lists to stay exclusive.
            CommandLineOption specification = new CommandLineOption("c", "check", "Checks if an update is available by using the passed build ID.")
            {
                ShowInHelp = true,
                IncompatibleOptions = new List<string>
                    {
                        "h",
                        "d",
                        "r",
                        "x",
                        "i",
                        "auluac",
                        "debugui"
                    },
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("d", "download", "Resolves the passed build ID, downloads and installs the update.")
            {
                ShowInHelp = true,
                IncompatibleOptions = new List<string>
                    {
                        "h",
                        "c",
                        "r",
                        "x",
                        "i",
                        "auluac",
                        "debugui"
                    },
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("h", "hint", "Resolves the passed build ID and checks if an update is available.")
            {
                ShowInHelp = true,
                IncompatibleOptions = new List<string>
                    {
                        "c",
                        "d",
                        "r",
                        "x",
                        "i",
                        "auluac",
                        "debugui"
                    },
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("r", "relative", "Downloads and installs an update by using the passed build ID.")
            {
                ShowInHelp = true,
                IncompatibleOptions = new List<string>
                    {
                        "h",
                        "d",
                        "c",
                        "x",
                        "i",
                        "auluac",
                        "debugui"
                    },
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            // The only action whose argument is optional; it is hidden from help, as auluac and
            // debugui are.
            specification = new CommandLineOption("x", "crashsoupdate", "Checks for updates using the registry, and downloads and installs them if present.")
            {
                ShowInHelp = false,
                IncompatibleOptions = new List<string>
                {
                    "h",
                    "d",
                    "c",
                    "r",
                    "i",
                    "auluac",
                    "debugui"
                },
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Optional
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("i", "install", "Installs updates based on the provided build ID.")
            {
                ShowInHelp = true,
                IncompatibleOptions = new List<string>
                    {
                        "h",
                        "d",
                        "c",
                        "r",
                        "x",
                        "auluac",
                        "debugui"
                    },
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            // Hidden from help, and like every action except x it needs a value.
            specification = new CommandLineOption("auluac", "aulauncher-uac-callback", "Run as administrator, validate the callback (AULauncher) by its certificate and execute it.")
            {
                ShowInHelp = false,
                IncompatibleOptions = new List<string>
                    {
                        "h",
                        "d",
                        "c",
                        "r",
                        "i",
                        "x",
                        "debugui"
                    },
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            // name and path carry no incompatibilities and share their long names with the -name
            // and -path tokens that the legacy translation emits.
            specification = new CommandLineOption("n", "name", "Specifies the name of the application which is getting updated. This name will be displayed in the updater.")
            {
                ShowInHelp = true,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("p", "path", "Specifies the install path to the application to be updated.")
            {
                ShowInHelp = true,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            // show, silent and service take no value, so their presence alone is the setting; the
            // legacy fifth field maps onto -show.
            specification = new CommandLineOption("s", "show", "Determines whether the updater window will be shown. If this argument is not present, updater will run in the system tray.")
            {
                ShowInHelp = true,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("silent", "silent", "Determines whether the updater window will be shown. If this argument is present, updater will run in the system tray.")
            {
                ShowInHelp = true,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("service", "service", "Determines whether the updater window will be shown. If this argument is present, updater will also not show the system tray.")
            {
                ShowInHelp = true,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("m", "managed", "Specifies that the check for managed environment should be skipped.")
            {
                ShowInHelp = true,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            // Hidden from help and needs a value, the name of the certificate group.
            specification = new CommandLineOption("ci", "cert-install", "\tInstructs AU to install all certificates in the named certificate group.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("hc", "hideSearchingForUpdateUI", "Hides the searching for updates progress screen.")
            {
                ShowInHelp = true,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            // The help text embeds the Prompts member names, read once when this option is
            // registered. prompts excludes auto and prompt, while auto and prompt each exclude
            // only prompts, so auto and prompt may still be given together.
            specification = new CommandLineOption("prompts", "prompts", "Specifies which prompts should be used: " + PromptsToString())
            {
                ShowInHelp = true,
                IncompatibleOptions = new List<string>
                    {
                        "auto",
                        "prompt"
                    },
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("prompt", "prompt", "Prompt the user on exit if no update exists.")
            {
                ShowInHelp = true,
                IncompatibleOptions = new List<string>
                    {
                        "prompts"
                    },
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("auto", "automate", "Run in automated mode so user is not prompted.")
            {
                ShowInHelp = true,
                IncompatibleOptions = new List<string>
                    {
                        "prompts"
                    },
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("precheck", "precheck", "Prompt the user if the they don't make the requirements.")
            {
                ShowInHelp = true,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("billboard", "billboard", "Displays the default and download billboards.")
            {
                ShowInHelp = true,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("archive", "archive", "Displays the default and download billboards.")
            {
                ShowInHelp = true,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            // proxy and viewopts are hidden from help but still require a value.
            specification = new CommandLineOption("proxy", "proxy", "Defines the proxy settings to use to connect to the Internet.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("vo", "viewopts", "Defines extended view options.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("dmic", "disablemultipleinstancecheck", "Allows multiple instances of the application to be run.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            // These debugging and control flags are hidden from help and take no value.
            specification = new CommandLineOption("check-run-again", "check-run-again", "Defines that the application should return the exit code to RunAgain if installation does not complete.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("terminate", "terminate", "Specifies that the application should exit immediatly after launching the first installation process.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("debugpause", "debugpause", "Displays a message allowing the debugger to attach.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            // Hidden action that needs a value naming the simulated state, and excludes the seven
            // other actions.
            specification = new CommandLineOption("debugui", "debugui", "Displays the UI in the simulated specified state.")
            {
                ShowInHelp = false,
                IncompatibleOptions = new List<string>
                    {
                        "r",
                        "h",
                        "d",
                        "c",
                        "i",
                        "x",
                        "auluac",
                        "ax"
                    },
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("plugin", "plugin", "Specifies that it was launched from a browser plugin. This affects update functionality. AU will attempt to find an update compatible with the plugin.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            // parentid and buildid both require a value, a process id and a build id respectively.
            specification = new CommandLineOption("parentid", "parentid", "Specifies the parent process id that the UI should be modal to.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("bdid", "buildid", "Overrides the updater's build id with the provided one.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            // notasks, noautolaunch and dontregisterrunonce are hidden switches without values.
            specification = new CommandLineOption("notasks", "notasks", "Specifies that the installer will be called with an argument to not set up scheduled tasks")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("noautolaunch", "noautolaunch", "Passes /NA to aulauncher and downloaded installer.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("dontregisterrunonce", "dontregisterrunonce", "Passes /dontregisterrunonce back to aulauncher.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
            // lang needs a value, while bart, the last option registered, is a switch.
            specification = new CommandLineOption("lang", "lang", "Sets the UI language.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.Required
            };
            manager.AddOptionToSpecifications(specification);
            specification = new CommandLineOption("bart", "bart", "Indicates the launch was started by the Bundle Application Repair Tool.")
            {
                ShowInHelp = false,
                ArgumentRequirement = CommandLineOption.ArgumentRequirements.None
            };
            manager.AddOptionToSpecifications(specification);
        }

        /// <summary>
        /// Joins the names of every Prompts member with commas and no spaces, in the order
        /// Enum.GetValues gives them, sorted by underlying value. A comma goes before each name
        /// after the first, so members A and B give "A,B" with no trailing separator.
        /// </summary>
        private static string PromptsToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            Array values = Enum.GetValues(typeof(Prompts));
            foreach (Prompts value in values)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(",");
                }
                stringBuilder.Append(value.ToString());
            }
            return stringBuilder.ToString();
        }
    }
}
