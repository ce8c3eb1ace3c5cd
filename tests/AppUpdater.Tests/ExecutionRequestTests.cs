/*
 * Checks how ExecutionRequest.Create turns parsed options into a request. It covers the primary
 * function, the builds, window visibility, the multiple-instance check, launcher options and
 * prompt rules. Each request comes from the same parse path the command-line tests use, and the
 * parse must return 0.
 */
using appupdatercommon.utilities;
using appupdatercore.models;
using appupdatercore.utility;
using Xunit;

namespace AppUpdater.Tests
{
    public class ExecutionRequestTests
    {
        public ExecutionRequestTests()
        {
            Product.InitializeInProcess();
        }

        /// <summary>
        /// Asserting a zero parse code here means a failure in a test below comes from Create or
        /// from the request itself, not from parsing.
        /// </summary>
        private static ExecutionRequest Request(params string[] args)
        {
            CommandLineManager manager = new CommandLineManager();
            CommandLineHelper.InitCommandLineManager(manager);
            Assert.Equal(0, CommandLineHelper.ParseArguments(manager, args));
            return ExecutionRequest.Create(manager, "en");
        }

        [Fact]
        public void ThePrimaryOptionGivesTheFunctionItsBuildsAndTheWindow()
        {
            // "-r" selects DownloadAndInstall. Its build id and the "-n" name become the first
            // build.
            ExecutionRequest request = Request("-r", "1.0.100.00", "-n", "My App", "-s");
            Assert.Equal(ExecutionRequest.PrimaryFunction.DownloadAndInstall, request.Function);
            Assert.Equal("1.0.100.00", request.Builds[0].ID);
            Assert.Equal("My App", request.Builds[0].LocalizedApplicationName);
            // "-s" alone leaves the window visible. In the next request it is "-silent" that hides
            // it.
            Assert.True(request.VisibleUI);
            Assert.True(request.MultipleInstanceCheck);

            // "-c" selects CheckForUpdates, and "-dmic" turns off the multiple-instance check.
            request = Request("-c", "1.0.100.00", "-s", "-silent", "-dmic");
            Assert.Equal(ExecutionRequest.PrimaryFunction.CheckForUpdates, request.Function);
            Assert.False(request.VisibleUI);
            Assert.False(request.MultipleInstanceCheck);

            request = Request("-auluac", "/opt/launcher.exe", "-ci", "PelviMex");
            Assert.Equal(ExecutionRequest.PrimaryFunction.AULauncherUACCallback, request.Function);
            Assert.Equal("/opt/launcher.exe", request.AULauncherPath);
            Assert.Equal("PelviMex", request.InstallCertGroup);

            // "-x" selects CrashSoUpdate. With no options the request falls back to
            // UpdateInstalledApplications.
            Assert.Equal(ExecutionRequest.PrimaryFunction.CrashSoUpdate, Request("-x").Function);
            Assert.Equal(ExecutionRequest.PrimaryFunction.UpdateInstalledApplications, Request().Function);
        }

        [Fact]
        public void PromptsComeFromTheListElseAutoElseTheDefault()
        {
            // An explicit list turns on only the prompts it names.
            ExecutionRequest listed = Request("-prompts", "Download,Finished");
            Assert.True(listed.ShouldPrompt(Prompts.Download));
            Assert.False(listed.ShouldPrompt(Prompts.Select));

            // "-auto" suppresses even the failure prompt, but adding "-prompt" brings prompts
            // back. With no options the failure prompt is shown.
            Assert.False(Request("-auto").ShouldPrompt(Prompts.Failure));
            Assert.True(Request("-auto", "-prompt").ShouldPrompt(Prompts.NoUpdate));
            Assert.True(Request().ShouldPrompt(Prompts.Failure));
            // An unknown prompt name parses with code 0 but throws CommandLineException once the
            // request is built or asked.
            Assert.Throws<CommandLineException>(() => Request("-prompts", "Bogus").ShouldPrompt(Prompts.Select));
        }
    }
}
