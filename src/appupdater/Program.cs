/*
 * Entry point that sets the log name, registers the accepted options on a command-line manager,
 * and hands the settings and manager to the application controller. It then parses the arguments
 * and returns any nonzero parse result at once. Only when parsing returns 0 does it start the
 * controller with a new main window.
 */
using System;
using System.Windows.Forms;
using appupdatercommon.utilities;
using appupdatercore.controllers;
using appupdatercore.utility;

namespace appupdater
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Logger.LogName = "AppUpdater";
            CommandLineManager manager = new CommandLineManager();
            CommandLineHelper.InitCommandLineManager(manager);
            // Initialize runs before parsing and before Start. Settings.MyLanguage asks the
            // controller's CommandLineManager whether -lang was given.
            ApplicationController.Initialize(new Settings(), manager);
            int result = CommandLineHelper.ParseArguments(manager, args);
            if (result != 0)
            {
                return result;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm window = new MainForm();
            ApplicationController.Instance.Start(args, window);
            // The process exit code is whatever Environment.ExitCode holds once Start has
            // returned.
            return Environment.ExitCode;
        }
    }
}
