/*
 * Checks how the command-line helper parses arguments. Each test fills a fresh CommandLineManager
 * through the Parse helper and then asserts on three things: the code ParseArguments returns,
 * which options were given, and the argument each option carries.
 */
using appupdatercommon.utilities;
using appupdatercore.utility;
using Xunit;

namespace AppUpdater.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this setup runs before every test.
        /// </summary>
        public CommandLineTests()
        {
            Product.InitializeInProcess();
        }

        /// <summary>
        /// The manager is set up with the helper's option table before parsing. The returned code
        /// comes back through result, so tests that expect a failure can still inspect it.
        /// </summary>
        private static CommandLineManager Parse(out int result, params string[] args)
        {
            CommandLineManager manager = new CommandLineManager();
            CommandLineHelper.InitCommandLineManager(manager);
            result = CommandLineHelper.ParseArguments(manager, args);
            return manager;
        }

        [Fact]
        public void OptionsAreFoundByShortOrLongNameWithTheirArguments()
        {
            int result;
            // "-check" and "-c" must name the same option, as must "-n" and "name".
            CommandLineManager manager = Parse(out result, "-check", "1.0.100.00", "-n", "My App", "-silent", "-vo", "title=T");

            Assert.Equal(0, result);
            Assert.Equal("1.0.100.00", manager.GetGivenOptionFromString("c").Argument);
            Assert.Equal("My App", manager.GetGivenOptionFromString("name").Argument);
            Assert.True(manager.HasGivenOption("silent"));
            // Matching is exact: the given "-silent" does not count as the short option "s". An
            // option never given ("p") gives null, not an empty option.
            Assert.False(manager.HasGivenOption("s"));
            Assert.Null(manager.GetGivenOptionFromString("p"));
        }

        [Fact]
        public void AnOptionalArgumentIsTakenOnlyWhenItIsNotAnOption()
        {
            int result;
            // "-s" looks like an option, so "-x" is left with a null argument. A plain word such
            // as "now" is taken instead.
            Assert.Null(Parse(out result, "-x", "-s").GetGivenOptionFromString("x").Argument);
            Assert.Equal("now", Parse(out result, "-x", "now", "-s").GetGivenOptionFromString("x").Argument);
        }

        [Fact]
        public void TheLegacyOneArgumentFormIsTranslatedToOptions()
        {
            int result;
            // The single argument is split at its semicolons. The fields become r with the build,
            // auto, n with the name, p with the path, and a trailing "true" that turns on s.
            CommandLineManager manager = Parse(out result, "r-auto;1.0.100.00;My App;/opt/app;true");

            Assert.Equal(0, result);
            Assert.Equal("1.0.100.00", manager.GetGivenOptionFromString("r").Argument);
            Assert.True(manager.HasGivenOption("auto"));
            Assert.Equal("My App", manager.GetGivenOptionFromString("n").Argument);
            Assert.Equal("/opt/app", manager.GetGivenOptionFromString("p").Argument);
            Assert.True(manager.HasGivenOption("s"));

            // the same form split at its spaces by the shell
            manager = Parse(out result, "r-auto;1.0.100.00;My", "App;/opt/my", "app;true");
            Assert.Equal("My App", manager.GetGivenOptionFromString("n").Argument);
            Assert.Equal("/opt/my app", manager.GetGivenOptionFromString("p").Argument);
        }

        [Fact]
        public void AMissingArgumentAndPromptsWithAutoGiveTheirCodes()
        {
            int result;
            Parse(out result, "-c");
            // "-c" with no argument after it yields -13.
            Assert.Equal(-13, result);
            Parse(out result, "-auto", "-prompts", "Select");
            // "-prompts" together with "-auto" is rejected with -14, even though its argument is
            // present.
            Assert.Equal(-14, result);
        }
    }
}
