/*
 * The tests start the built mosta as a separate process, each in its own temporary folder, and
 * check what it prints and which files it writes. Run sets that folder as the working directory
 * and as XDG_CONFIG_HOME, which is where .NET's ApplicationData folder points on Unix, so a
 * Modest/Modest.ini written there is read. Run also puts the folder first on PATH, so helper
 * scripts written there are found before the system's. Write creates an input file and returns its
 * name, which lets a call sit inside an argument string.
 */
using System.Diagnostics;
using Xunit;

namespace Modest.Executables.Mosta.Tests
{
    // Runs the built mosta as a user does, on small models in a folder of its own.
    public sealed class MostaTests
    {
        /// <summary>
        /// The palt weights 9 and 1 become the 0.9 and 0.1 branch labels that the drawing test
        /// expects, and DiscreteUniform(1, 3) becomes three branches of 0.3333 under -R.
        /// </summary>
        private const string Model = "action send; int n;\n"
            + "process Sender() { invariant(c <= 5) when(n < 3) urgent(c >= 4) send palt { :9: {= n = n + 1, c = 0 =} :1: {= c = 0, log = 1 =} }; Sender() }\n"
            + "process Receiver() { send {= x = DiscreteUniform(1, 3) =}; alt { :: rate(2) tau :: when(x == 3) tau {= log = 2 =} }; Receiver() }\n"
            + "par { :: Sender() :: Receiver() }";

        /// <summary>
        /// The path is found by swapping the test project's output path for the mosta project's, so
        /// both must build into matching subfolders; the forward slashes fit only Unix paths.
        /// </summary>
        private static readonly string Mosta = AppContext.BaseDirectory.Replace("tests/Mosta.Tests", "src/Mosta") + "mosta";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder; the trailing
        /// slash lets file names be appended directly.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName + "/";

        [Fact]
        public void HelpListsTheOptionsByCategory()
        {
            // The pattern uses (.|\n)* because . does not match a newline; it expects two
            // placeholders after -D and the Automata category printed after the general options.
            Assert.Matches(@"^Generates(.|\n)*Usage: mosta \[options\] <files>(.|\n)*-D <format> <file> +Try(.|\n)*Automata Options:\n  --flatten, -F", this.Run("-?").Output);
            Assert.Equal(this.Run("-?"), this.Run("--help"));
        }

        [Fact]
        public void UsageErrorsAreReported()
        {
            this.Write("m.modest", Model);
            // Each usage error must print its message, then the help hint, and nothing after it;
            // "no/m" fails because the folder "no" does not exist.
            foreach (var (arguments, message) in new[] { ("-Q", "Unknown option"), ("m.modest -O", "Option \"-O\" needs"), ("x.modest", "File \"x.modest\" not found."), ("m.modest -O no/m", "Cannot write to file"), ("m.modest -D svg m", "DOT can only be invoked"), ("-I no m.modest", "Unknown input formalism") })
            {
                Assert.Matches("^" + message + ".*\nUse mosta --help to show usage information.\n$", this.Run(arguments).Error);
            }
            Assert.StartsWith("Error: No input files", this.Run(string.Empty).Error);
            Assert.StartsWith("Error: No input formalism", this.Run(this.Write("m.txt", Model)).Error);
        }

        [Fact]
        public void OutputGoesToStandardOutputOrToAFileOverwrittenOnlyWhenAllowed()
        {
            // Without -O the drawing goes to standard output, which the later files are compared
            // against.
            var (output, error) = this.Run(this.Write("m.modest", Model));
            Assert.Matches("Reading modest model...\n(.|\n)*Done.\n$", error);
            // Answering "n" leaves "a" untouched, and the prompt, which has no newline, is all
            // that reaches standard output.
            Assert.Equal("Overwrite \"a\"? (y/n) ", this.Run("m.modest -O " + this.Write("a", "old"), "n").Output);
            this.Run("m.modest -O " + this.Write("b", "old"), "y");
            this.Run("m.modest -Y -O " + this.Write("c", "old"));
            this.Run("m.modest -O d");
            // The string "abcd" is iterated as characters, one file name each; only "a" keeps
            // "old".
            Assert.Equal(new[] { "old", output, output, output }, "abcd".Select(file => File.ReadAllText(this.folder + file)));
        }

        [Fact]
        public void DotDrawsTheOutputWhichDeleteAndOpenOptionsHandle()
        {
            File.SetUnixFileMode(this.folder + this.Write("xdg-open", "#!/bin/sh\ntouch \"$1.opened\""), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            this.Run(this.Write("m.modest", Model) + " -O m.dot -E");
            this.Run("m.modest -Y -O m.dot -D svg m.svg -X -E");
            // The opener runs as a separate process, so the test waits before looking for its
            // marks.
            Thread.Sleep(1000);
            Assert.Contains("<svg", File.ReadAllText(this.folder + "m.svg"));
            // m.dot is gone because -X was given, while both files were opened.
            Assert.Equal(new[] { false, true, true }, new[] { "m.dot", "m.dot.opened", "m.svg.opened" }.Select(file => File.Exists(this.folder + file)));
            Directory.CreateDirectory(this.folder + "Modest");
            // dot-path points at a file that does not exist, so drawing must fail with a message
            // instead of falling back.
            this.Write("Modest/Modest.ini", "[Externals]\ndot-path = /no/dot");
            Assert.Contains("Error: Could not find DOT.", this.Run("m.modest -O m.dot -D svg m.svg").Error);
        }

        [Fact]
        public void MissingPluginIsReportedWithItsGuid()
        {
            // Everything next to mosta is copied except files ending in Language.dll, and the copy
            // is run, so the component with the given GUID cannot load.
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Mosta)).Where(file => !file.EndsWith("Language.dll")))
            {
                File.Copy(file, this.folder + Path.GetFileName(file));
            }
            // The GUID is passed in upper case but is expected back in lower case.
            Assert.Matches("Error: Could not load component, check your mosta installation.\n +Missing component is bc4b1a96-d777-4482-888b-390e7a456446.", this.Run("-I BC4B1A96-D777-4482-888B-390E7A456446 " + this.Write("m", Model), string.Empty, this.folder + "mosta").Error);
        }

        [Fact]
        public void ControlCCancelsALongFlattening()
        {
            // Twelve copies of a six-step loop give 6^12, about 2.18 billion, combined locations,
            // so flattening is still running when the signal arrives.
            this.Write("m.modest", "process P() { tau; tau; tau; tau; tau; tau; P() } par {" + string.Concat(Enumerable.Repeat(" :: P()", 12)) + " }");
            using (var process = Process.Start(new ProcessStartInfo(Mosta, "m.modest -F") { WorkingDirectory = this.folder, RedirectStandardError = true }))
            {
                // Reads the error stream until the flattening status line appears, so the signal
                // hits during that step.
                while (!process.StandardError.ReadLine().Contains("Flattening"))
                {
                }
                // SIGINT is the signal Ctrl+C sends.
                Process.Start("kill", "-INT " + process.Id).WaitForExit();
                Assert.True(process.WaitForExit(30000));
                Assert.Contains("Error: Operation cancelled.", process.StandardError.ReadToEnd());
            }
        }

        [Fact]
        public void ModestModelIsDrawnWithLabelsInvariantsGuardsAndBranches()
        {
            var output = this.Run(this.Write("m.modest", Model)).Output;
            // The expected second branch lacks "log = 1"; that assignment shows up only with
            // --no-variable-optimization.
            Assert.Contains("a0i -> a0l0;\n    a0l0 [label=\"Sender()\\ninvariant(c <= 5)\"];\n    a0p0 [shape=point];\n    a0l0 -> a0p0 [arrowhead=none, label=\"when(n < 3)\\nurgent(c >= 4)\\nsend\"];\n    a0p0 -> a0l0 [label=\"0.9\\n{= n = n + 1, c = 0 =}\"];\n    a0p0 -> a0l0 [label=\"0.1\\n{= c = 0 =}\"]", output);
            Assert.Contains("a1l1 [label=\"alt { :: rate(2) tau :: when(x == 3) tau {= log = 2 =} }; Receiver()\"];\n    a1l1 -> a1l0 [label=\"rate(2)\\ntau\"]", output);
        }

        [Fact]
        public void AutomataOptionsHideUnrollFlattenAndKeepVariables()
        {
            // parts[i] is what options[i] must remove.
            var parts = new[] { "invariant(", "[label=\"Receiver()\"]", "\"rate(", "\"when(", "urgent(" };
            var options = new[] { "--no-invariants", "-S", "--no-rates", "--no-guards", "--no-deadlines" };
            for (int i = 0; i < 5; i++)
            {
                var output = this.Run(this.Write("m.modest", Model) + " " + options[i]).Output;
                // For option i, every part except part i must still be present.
                Assert.Equal(parts.Select((part, j) => i != j), parts.Select(part => output.Contains(part)));
            }
            Assert.Matches(@"0\.3333\\n{= x = 1 =}(.|\n)*0\.3333\\n{= x = 2 =}(.|\n)*0\.3333\\n{= x = 3 =}", this.Run("m.modest -R").Output);
            var flat = this.Run("m.modest -F").Output;
            Assert.Contains("a0l1 [label=\"0.9\\n{= n = n + 1, c = 0, x = DiscreteUniform(1, 3) =}", flat);
            // Splitting gives one more piece than there are matches, so this counts exactly two
            // flattened locations starting with "Sender() || ".
            Assert.Equal(2, flat.Split("[label=\"Sender() || ").Length - 1);
            Assert.Matches("log = 1(.|\n)*tau\\\\n{= log = 2 =}", this.Run("m.modest --no-variable-optimization").Output);
        }

        [Fact]
        public void GuardedCommandsAreRead()
        {
            this.Write("m", "module Coin\n s : [0..2];\n [flip] s=0 -> 0.5 : (s'=1) + 0.5 : (s'=2);\n [] s>0 -> (s'=0);\nendmodule\nmodule Counter\n [flip] k<9 -> (k'=k+1);\nendmodule");
            // PRISM updates become assignment blocks and an unlabelled command becomes tau.
            Assert.Matches(@"when\(s=0\)\\nflip(.|\n)*0\.5\\n{= s = 2 =}(.|\n)*when\(s>0\)\\ntau\\n{= s = 0 =}", this.Run("-I prism m").Output);
            // Flattening joins the flip commands of both modules, with their guards combined by &&
            // and their updates merged.
            Assert.Matches(@"when\(s=0 && k<9\)\\nflip(.|\n)*0\.5\\n{= s = 1, k = k\+1 =}", this.Run("-I prism m -F").Output);
        }

        [Fact]
        public void UppaalModelsAreRead()
        {
            this.Write("m", "<nta><template><name>L</name><location id='a'><name>off</name></location><location id='b'><label kind='invariant'>c&lt;9</label></location><init ref='a'/>"
                + "<transition><source ref='a'/><target ref='b'/><label kind='synchronisation'>press?</label><label kind='assignment'>c := 0</label></transition></template></nta>");
            // The escaped &lt; shows as <, the unnamed location is labelled by its id "b", and the
            // "?" of press? is dropped.
            Assert.Contains("a0l0 [label=\"off\"];\n    a0l0 -> a0l1 [label=\"press\\n{= c = 0 =}\"];\n    a0l1 [label=\"b\\ninvariant(c<9)\"]", this.Run("-I uppaal m").Output);
        }

        [Fact]
        public void ReaderErrorsAreReportedWithFileAndLine()
        {
            // Each error is on the input's second line and must name the file and that line, with
            // nothing written to standard output.
            foreach (var (name, text, message) in new[] { ("m.modest", "process P() {\n when(x a }", "m.modest(2): ')' expected."), ("m.prism", "module M\n [a] x;", "m.prism(2): '[action]"), ("m.xml", "<a>\n</b>", "m.xml(2): The 'a' start tag"), ("n.xml", "<a><template>\n<init ref='b'/></template></a>", "n.xml(2): Unknown location \"b\".") })
            {
                var (output, error) = this.Run(this.Write(name, text));
                Assert.Equal(string.Empty, output);
                Assert.Contains("Error: " + message, error);
            }
        }

        private (string Output, string Error) Run(string arguments, string input = "", string program = null)
        {
            var information = new ProcessStartInfo(program ?? Mosta, arguments) { WorkingDirectory = this.folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            information.Environment["XDG_CONFIG_HOME"] = this.folder;
            information.Environment["PATH"] = this.folder + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(information))
            {
                process.StandardInput.Write(input);
                // Closing standard input after the answer means any further read of it ends at end
                // of input rather than waiting.
                process.StandardInput.Close();
                // Standard error is read asynchronously while standard output is read, so neither
                // pipe can fill up and block the process.
                var error = process.StandardError.ReadToEndAsync();
                return (process.StandardOutput.ReadToEnd(), error.Result);
            }
        }

        /// <summary>
        /// Returning the name lets the call be placed directly inside the argument string passed to
        /// Run.
        /// </summary>
        private string Write(string name, string text)
        {
            File.WriteAllText(this.folder + name, text);
            return name;
        }
    }
}
