/*
 * Tests the command line handling: the help option, refused argument lists with their reasons, the
 * two accepted spellings of an IPv4 address, and the layout of the generated help text. Output is
 * captured by swapping Console.Out, which is shared by the whole process. The assembly attribute
 * turns off parallel test runs so that text from one test cannot appear in another test's capture.
 */
using System;
using System.IO;
using System.Linq;
using ClientUpdateTool;
using ClientUpdateTool.CommandLine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClientUpdateTool.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// Sends Console.Out to a StringWriter while the action runs and returns everything
        /// written. The finally block puts the earlier writer back even if the action throws, so
        /// later tests do not write into this buffer.
        /// </summary>
        static string CaptureConsole(Action action)
        {
            TextWriter original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        [Fact]
        public void HelpReturnsCommandLineErrorAndListsEveryOption()
        {
            int result = 0;
            // The return code is captured through the closure, because CaptureConsole's own result
            // is the printed text.
            string output = CaptureConsole(() => result = new Updater().StartUpdaterViaCmd(new[] { "-h" }));

            // Asking for help ends with -2, the code that UpdateResult calls a command line error.
            Assert.Equal(-2, result);
            // Each entry is an option's left column as the help prints it: the short name, the
            // long name in brackets, and "arg" only for options that take a value. Of these
            // options, -h and -d take none.
            foreach (string option in new[] { "-h [ --help ]", "-i [ --ipv4 ] arg", "-y [ --usbtype ] arg", "-x [ --usbindex ] arg",
                                              "-d [ --hidden ]", "-p [ --path ] arg", "-r [ --remote ] arg", "-l [ --locale ] arg" })
            {
                Assert.Contains(option, output);
            }
        }

        [Theory]
        [InlineData("Unrecognized command \"-z\".", "-z", "-p", "drivers")]
        [InlineData("Missing argument for command \"-p\".", "-y", "45", "-p")]
        [InlineData("Missing argument for command \"-y\".", "-y", "-x", "0", "-p", "drivers")]
        [InlineData("Unknown argument: abc", "-y", "abc", "-x", "0", "-p", "drivers")]
        [InlineData("Unknown argument: 1.2.3.400", "-i", "1.2.3.400", "-p", "drivers")]
        [InlineData("missing arguments", "-y", "45", "-x", "0")]
        [InlineData("missing arguments", "-y", "45", "-p", "drivers")]
        public void InvalidCommandLineIsRefusedWithItsReasonAndHelp(string reason, params string[] args)
        {
            bool parsed = true;
            // A refused line must print its reason and also the help, which the test detects by
            // the text "--help".
            string output = CaptureConsole(() => parsed = new UpdaterParser(args, new Updater()).ParseCommandLine());

            Assert.False(parsed);
            Assert.Contains(reason, output);
            Assert.Contains("--help", output);
        }

        /// <summary>
        /// "16777343" is the same address read as a number: the bytes 127, 0, 0, 1 taken as a
        /// little-endian uint give 0x0100007F, which is 16777343.
        /// </summary>
        [Theory]
        [InlineData("127.0.0.1")]
        [InlineData("16777343")]
        public void Ipv4AddressIsTakenDottedOrNumeric(string address)
        {
            var updater = new Updater();

            // -d takes no value and is expected to set RunHidden.
            bool parsed = new UpdaterParser(new[] { "-i", address, "-p", "drivers", "-d" }, updater).ParseCommandLine();

            Assert.True(parsed);
            Assert.Equal(VUpdateConnectionType.IPv4, updater.ConnectionInfo.mConnectionType);
            // Both spellings must store the same uint, built here from the address bytes.
            Assert.Equal(BitConverter.ToUInt32(new byte[] { 127, 0, 0, 1 }, 0), updater.ConnectionInfo.mIpV4Address);
            Assert.Equal("drivers", updater.VtpDriversPath);
            Assert.True(updater.RunHidden);
        }

        /// <summary>
        /// One command has no argument. The other has the default "7" and a 30-word description
        /// that is too long for one line.
        /// </summary>
        [Fact]
        public void HelpTextAlignsDescriptionsAndWrapsLongOnes()
        {
            var commands = new[]
            {
                new Command { ShortName = "-a", LongName = "--all", Description = "short" },
                new Command { ShortName = "-v", LongName = "--value", Argument = "7", Description = string.Join(" ", Enumerable.Repeat("word", 30)) }
            };

            // Splitting on '\n' leaves an empty last entry when the text ends with a newline.
            string[] lines = new Parser(commands).GetHelpText().Split('\n');

            // The five entries are one line for -a, three lines for the wrapped description, and
            // the empty string after the final newline.
            Assert.Equal(5, lines.Length);
            Assert.Equal("", lines[4]);
            // Every printed line is padded to exactly 79 characters.
            Assert.All(lines.Take(4), line => Assert.Equal(79, line.Length));
            // Descriptions start one space after the widest left column. "  -v [ --value ] arg
            // (=7) " is 26 characters long, so the -a line is padded to 26 before "short".
            int column = "  -v [ --value ] arg (=7) ".Length;
            Assert.StartsWith("  -a [ --all ]".PadRight(column) + "short", lines[0]);
            Assert.StartsWith("  -v [ --value ] arg (=7) word word", lines[1]);
            // Continuation lines of a wrapped description are indented to the same column.
            Assert.StartsWith(new string(' ', column) + "word", lines[2]);
            // All 30 words must survive the wrap, with none lost or split across lines.
            Assert.Equal(30, string.Join(" ", lines.Skip(1)).Split(' ', StringSplitOptions.RemoveEmptyEntries).Count(w => w == "word"));
        }
    }
}
