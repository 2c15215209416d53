/*
 * Command-line entry point that turns a model into a graph description in Graphviz dot format and
 * can then run dot on it. Main loads plugins, parses the arguments into MostaParams and hands them
 * to Run. Run picks an input toolchain, loads the model, passes it through a chain of
 * transformations and exports the result to the output file. After that it may call dot, open the
 * result and delete the intermediate file. All stages report through one OperationState bound to
 * the console and share a cancellation token fired by Ctrl+C. MostaParams checks file-related
 * settings as they are set, and it supports serialization, cloning and loading from another
 * instance.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using System.Diagnostics;
using Modest.Modularity;
using Modest.CommandLine;

namespace Modest.Executables.Mosta
{
    /// <summary>
    /// Program keeps no instance state; Main creates an instance only so that it can call Run on
    /// it.
    /// </summary>
    internal sealed class Program
    {
        /// <summary>
        /// Plugins are loaded before parsing and running, so the later lookups through
        /// Components.Instance run against the loaded set. A parse error or --help ends Main before
        /// Run is reached.
        /// </summary>
        private static void Main(string[] args)
        {
            // Configuration is initialised first; LocateDot later reads the "Externals" section
            // from it.
            Configuration.Initialize("Modest", null);
            Components.Instance.LoadPlugin("Modest.Language.dll");
            Components.Instance.LoadPlugin("Modest.Automaton.dll");
            // Load all known input formalisms.
            Components.Instance.LoadPlugin("Modest.GuardedCommands.dll");
            Components.Instance.LoadPlugin("Modest.Uppaal.dll");

            Program program = new Program();
            MostaParams parameters = new MostaParams();

            // The parser is built from the MostaParams type, whose ParameterAttribute entries give
            // option names, shortcuts and placeholders; Parse fills the instance passed to it.
            CommandLineParser parser = new CommandLineParser(typeof(MostaParams));
            try
            {
                parser.Parse(parameters, args);
            }
            catch (CommandLineParser.ParsingException e)
            {
                // Bad arguments print the parser's message plus a --help hint, and nothing else
                // runs.
                UsageError(e.Message);
                return;
            }

            // Handle special --help parameter.
            if (parameters.ShowHelp)
            {
                // --help takes precedence over every other option: usage is printed and Run is
                // never called.
                parser.PrintUsageInformation();
                return;
            }

            // Run Mosta.
            try
            {
                program.Run(parameters);
            }
            catch (MissingComponentException x)
            {
                // Only MissingComponentException is caught here, and other exceptions propagate
                // out of Main. The executable name is shown without its extension, e.g. mosta.exe
                // gives "mosta", followed by the missing component's id.
                Console.Error.WriteLine("Error: Could not load component, check your {0} installation.", Path.GetFileNameWithoutExtension(CommandLineHelper.ExecutableName));
                Console.Error.WriteLine("       Missing component is {0}.", x.ComponentId);
            }
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are compiled in only when DEBUG is
        /// defined; in other builds the calls are removed entirely.
        /// </summary>
        [Conditional("DEBUG")]
        private static void DebugReadKey()
        {
            Console.WriteLine("Press any key to continue.");
            Console.ReadKey();
        }

        /// <summary>
        /// Both lines go to standard error, so usage errors stay out of standard output.
        /// </summary>
        private static void UsageError(string message)
        {
            Console.Error.WriteLine(message);
            Console.Error.WriteLine("Use " + CommandLineHelper.ExecutableName + " --help to show usage information.");
        }

        /// <summary>
        /// The stages run strictly in order: toolchain selection, loading, transformation, export,
        /// dot, opening, deletion and finally completion of the operation state. Any stage that
        /// yields null or false ends Run early.
        /// </summary>
        private void Run(MostaParams parameters)
        {
            // Check for convenience parameter values.
            if (!string.IsNullOrEmpty(parameters.Error))
            {
                // Error comes from the ParameterObject base. When it is non-empty, its text is
                // printed as a usage error and nothing else in Run executes.
                UsageError(parameters.Error);
                return;
            }

            // Select input toolchain.
            IInputToolchain inputToolchain;
            // Guid.Empty is the default value of InputFormalism, meaning no --input value was
            // parsed.
            if (parameters.InputFormalism == Guid.Empty)
            {
                // Select input formalism based on input file extensions.
                inputToolchain = CommandLineHelper.SelectInputToolchain(parameters.InputFiles);
            }
            else
            {
                // Use the specific input toolchain given by the user.
                inputToolchain = (IInputToolchain)Components.Instance.GetRequired(parameters.InputFormalism);
            }
            // A null toolchain ends Run without any output from this method.
            if (inputToolchain == null)
            {
                return;
            }

            // The same console handler receives errors from loading, transformation and export.
            var errors = ConsoleOutputHandler.Instance;

            // Look up components.
            var staGuid = new Guid(@"10D9051D-FA26-468F-B138-60F26C729037");
            var dotExportGuid = new Guid(@"34F6DA68-FAC7-4984-B419-6D891B85FFB7");
            // The component found under this GUID is cast to IExportConversion and used later both
            // for default conversion parameters and for Export.
            var dotExport = (IExportConversion)Components.Instance[dotExportGuid];
            var unrollGuid = new Guid(@"938E85C2-166C-4F42-BD1A-AF9B3F6608FC");
            // unrollGuid and flattenGuid enter the graph only when their flags are set, and
            // Guid.Empty takes their place otherwise. staGuid is always passed last.
            var flattenGuid = new Guid(@"44BFD4AE-505E-4C93-AB6C-F74C6301C1E7");

            // Set up transformation graph.
            var transformations = new TransformationGraph(
                parameters.UnrollDistributions ? unrollGuid : Guid.Empty,
                parameters.FlattenModel ? flattenGuid : Guid.Empty,
                staGuid
            );

            // Determine default parameters for all transformations and adjust them to command-line parameters.
            var transformationParameters = transformations.GetDefaultParameters();
            // transformationParameters is invoked with a component GUID to get that step's
            // parameter object. OptimizeVariables is the negation of --no-variable-optimization,
            // so it is on unless that flag is given.
            transformationParameters(staGuid).SetValue("OptimizeVariables", !parameters.DoNotOptimizeVariables);

            // Set up control-C handler.
            var cts = new CancellationTokenSource();
            // Ctrl+C cancels the token shared with the operation state. Setting e.Cancel keeps the
            // process from terminating at once, so the running stage can observe the cancellation.
            Console.CancelKeyPress += (sender, e) =>
            {
                cts.Cancel();
                e.Cancel = true;
            };

            // Set up operation state.
            var operationState = new OperationState(cts.Token, 500);
            operationState.Status = "Initialising...";
            // The result is indexed 0, 1 and 2 below for loading, transformation and export, one
            // slot per stage.
            var stepOperationState = operationState.Bind(4, 3, 2);
            CommandLineHelper.BindToConsole(operationState);

            // Run mosta.
            var inputParams = inputToolchain.GetDefaultInputParameters();
            IModel staModel = null;
            // The model is assigned inside the callback, so staModel stays null if the callback
            // never runs or Load returns null. The single null check below covers both cases.
            CommandLineHelper.UsingInputStreams(parameters.InputFiles, streams =>
            {
                // Load receives the open streams along with the bare file names, e.g.
                // "models/a.modest" becomes "a.modest".
                staModel = inputToolchain.Load(inputParams, streams, from p in parameters.InputFiles select Path.GetFileName(p), stepOperationState[0], errors);
            });
            if (staModel == null)
            {
                return;
            }

            // Execute returns null on failure, which ends Run.
            var transformationOutput = transformations.Execute(staModel, transformationParameters, stepOperationState[1], errors);
            if (transformationOutput == null)
            {
                return;
            }
            // Only element 0 of the transformation output replaces the loaded model and is
            // exported; further elements are not read.
            staModel = transformationOutput[0];

            // Open output stream.
            using (Stream dotStream = CommandLineHelper.OpenOutputStream(parameters.OutputFile, !parameters.DoNotPromptOverwrite))
            {
                // OpenOutputStream is asked to prompt before overwriting unless
                // --no-prompt-overwrite was given. A null stream ends Run.
                if (dotStream == null)
                {
                    return;
                }

                // Default conversion parameters.
                IParameterObject conversionParameters = dotExport.GetDefaultConversionParameters();
                // Conversion options are set by property name through TypeDescriptor. The
                // collection's indexer returns null for an unknown name, so each name below must
                // match a property exactly, or SetValue fails with NullReferenceException.
                var descriptors = System.ComponentModel.TypeDescriptor.GetProperties(conversionParameters);
                // Each Show option is the negation of the matching --no- flag, so every element is
                // shown by default.
                descriptors["ShowInvariants"].SetValue(conversionParameters, !parameters.HideInvariants);
                descriptors["ShowLocationLabels"].SetValue(conversionParameters, !parameters.HideLocationLabels);
                descriptors["ShowRates"].SetValue(conversionParameters, !parameters.HideRates);
                descriptors["ShowGuards"].SetValue(conversionParameters, !parameters.HideGuards);
                descriptors["ShowDeadlines"].SetValue(conversionParameters, !parameters.HideDeadlines);

                // Write dot output.
                if (!dotExport.Export(conversionParameters, staModel, dotStream, stepOperationState[2], errors))
                {
                    // Returning from inside the using block still disposes the stream; dot is not
                    // run after a failed export.
                    return;
                }
            }

            // Invoke dot.
            if (parameters.InvokeDot)
            {
                // LocateDot may return null or an empty string. File.Exists is false for both,
                // which leads to the "Could not find DOT" branch.
                string dotPath = LocateDot();
                if (File.Exists(dotPath))
                {
                    Process dotProcess = new Process();
                    dotProcess.StartInfo.FileName = dotPath;
                    // Each value is quoted by QuoteArgument, e.g. format png, dot output a.png and
                    // output a.dot give -T"png" -o"a.png" "a.dot". Dot reads the file written
                    // above, which the using block has already closed and flushed.
                    dotProcess.StartInfo.Arguments = "-T" + QuoteArgument(parameters.DotFormat) + " -o" + QuoteArgument(parameters.DotOutputFile) + " " + QuoteArgument(parameters.OutputFile);
                    dotProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // With UseShellExecute off, the executable at dotPath is started directly with
                    // these arguments.
                    dotProcess.StartInfo.UseShellExecute = false;
                    try
                    {
                        // Failures of Start, such as a path that cannot be executed, are reported
                        // and end Run before WaitForExit.
                        dotProcess.Start();
                    }
                    catch (Exception x)
                    {
                        Console.Error.WriteLine("Error: Could not run DOT, reason: " + x.Message);
                        return;
                    }
                    // Run blocks until dot exits, so the opening and deleting steps below only
                    // start after dot has finished.
                    dotProcess.WaitForExit();
                }
                else
                {
                    Console.Error.WriteLine("Error: Could not find DOT.");
                    return;
                }
            }

            // Show output.
            if (parameters.OpenOutput)
            {
                // If dot was invoked, its output file is opened; otherwise the output file is
                // opened only when one was given.
                if (parameters.InvokeDot)
                {
                    // UseShellExecute lets the operating system pick the program associated with
                    // the file type.
                    Process.Start(new ProcessStartInfo(parameters.DotOutputFile) { UseShellExecute = true });
                }
                else if (parameters.OutputFile != null)
                {
                    Process.Start(new ProcessStartInfo(parameters.OutputFile) { UseShellExecute = true });
                }
            }

            // Clean up.
            if (parameters.DeleteOutput)
            {
                // Deletion happens after dot and the open request. Any exception from File.Delete,
                // including the one thrown for a null path, is caught and reported as a single
                // message.
                try
                {
                    File.Delete(parameters.OutputFile);
                }
                catch
                {
                    Console.Error.WriteLine("Error deleting output file.");
                }
            }

            // Progress, the final status and MarkCompleted are reached only on the full path;
            // every early return above skips them.
            operationState.Progress = 1;
            operationState.Status = "Done.";
            operationState.MarkCompleted();
        }

        /// <summary>
        /// Wraps one value in double quotes for a process argument string. Backslashes directly
        /// before a quote are doubled and the quote is escaped. Then trailing backslashes are
        /// doubled so they cannot escape the closing quote.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Example: a"b becomes a\"b, and x\"y, which has one backslash before the quote,
            // becomes x\\\"y. A null value is treated as empty and yields "".
            string escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            // Example: C:\out\ becomes C:\out\\, so the result "C:\out\\" still ends with a real
            // closing quote.
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// A non-empty dot-path in the "Externals" configuration section wins and is returned
        /// unchecked. Otherwise Unix and Mac use FindExecutableOnUnixOrMac and give an empty string
        /// when nothing is found, while Windows searches Program Files folders and may give null.
        /// </summary>
        private static string LocateDot()
        {
            if (string.IsNullOrEmpty(Configuration.Get("Externals")["dot-path"] as string))
            {
                // dot not specified in ini file, locate it.
                if (Utilities.IsRunningOnUnixOrMac)
                {
                    return Utilities.FindExecutableOnUnixOrMac("dot") ?? string.Empty;
                }
                else
                {
                    // default search location
                    string normalProgramFilesLocation = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    // The standard Program Files folder is searched first.
                    var dotExe = LocateDotIn(normalProgramFilesLocation);
                    if (dotExe == null)
                    {
                        // Not in Program Files directory, try Program Files (x86) on 64-Bit systems
                        string programFilesx86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                        // Program Files (x86) is searched only when the first search found nothing
                        // and that environment variable is set and non-empty.
                        if (!string.IsNullOrEmpty(programFilesx86))
                        {
                            dotExe = LocateDotIn(programFilesx86);
                        }
                    }
                    // Null when neither folder holds a match; Run's File.Exists check then fails.
                    return dotExe;
                }
            }
            else
            {
                // The configured path is returned as is, and Run checks whether the file exists.
                return (string)Configuration.Get("Externals")["dot-path"];
            }
        }

        /// <summary>
        /// Visits each directory directly under programFiles whose name starts with "Graphviz" and
        /// returns the first bin\dot.exe that exists, e.g.
        /// &lt;programFiles&gt;\Graphviz\bin\dot.exe. Among several matches, the order follows
        /// Directory.EnumerateDirectories. A missing programFiles directory or no match yields
        /// null.
        /// </summary>
        private static string LocateDotIn(string programFiles)
        {
            if (Directory.Exists(programFiles))
            {
                foreach (var versionDir in Directory.EnumerateDirectories(programFiles, "Graphviz*"))
                {
                    var candidate = Path.Combine(versionDir, "bin", "dot.exe");
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            return null;
        }

        // Parameters used when calling Mosta from command line.
        [Serializable]
        [System.ComponentModel.DefaultProperty("InputFile")]
        [System.ComponentModel.Description("Generates a representation of the stochastic hybrid automaton of a Modest process in Graphviz' dot format.")]
        private class MostaParams : ParameterObject
        {
            /// <summary>
            /// Each field has a property whose setter raises OnPropertyChanged only when the value
            /// differs. GetObjectData, the serialization constructor and Load each handle all
            /// eighteen fields, and any new field must be added to all three.
            /// </summary>
            private string[] inputFiles;
            /// <summary>
            /// Guid.Empty means no input formalism was chosen; Run then selects a toolchain from
            /// the input file names.
            /// </summary>
            private Guid inputFormalism;
            private bool doNotPromptOverwrite;
            private string outputFile;
            private bool invokeDot;
            /// <summary>
            /// dotFormat and dotOutputFile become dot's -T and -o values in Run.
            /// </summary>
            private string dotFormat;
            private string dotOutputFile;
            private bool deleteOutput;
            private bool flattenModel;
            private bool openOutput;
            private bool hideInvariants;
            private bool hideLocationLabels;
            private bool hideRates;
            private bool hideGuards;
            private bool hideDeadlines;
            private bool unrollDistributions;
            private bool doNotOptimizeVariables;
            private bool showHelp;

            /// <summary>
            /// Leaves every field at its default: null array and strings, Guid.Empty and false
            /// flags.
            /// </summary>
            public MostaParams()
            {
            }

            /// <summary>
            /// Copies no fields itself and only passes other to the ParameterObject copy
            /// constructor. Clone goes through this constructor.
            /// </summary>
            public MostaParams(MostaParams other)
                : base(other)
            {
            }

            /// <summary>
            /// Reads back each key that GetObjectData writes, after the base constructor has run. A
            /// missing key makes SerializationInfo throw. Values go through the property setters,
            /// so OnPropertyChanged checks the files again during deserialization.
            /// </summary>
            public MostaParams(System.Runtime.Serialization.SerializationInfo information, System.Runtime.Serialization.StreamingContext context)
                : base(information, context)
            {
                this.InputFiles = (string[])information.GetValue("inputFiles", typeof(string[]));
                this.InputFormalism = (Guid)information.GetValue("inputFormalism", typeof(Guid));
                this.DoNotPromptOverwrite = information.GetBoolean("doNotPromptOverwrite");
                this.OutputFile = information.GetString("outputFile");
                this.InvokeDot = information.GetBoolean("invokeDot");
                this.DotFormat = information.GetString("dotFormat");
                this.DotOutputFile = information.GetString("dotOutputFile");
                this.DeleteOutput = information.GetBoolean("deleteOutput");
                this.FlattenModel = information.GetBoolean("flattenModel");
                this.OpenOutput = information.GetBoolean("openOutput");
                this.HideInvariants = information.GetBoolean("hideInvariants");
                this.HideLocationLabels = information.GetBoolean("hideLocationLabels");
                this.HideRates = information.GetBoolean("hideRates");
                this.HideGuards = information.GetBoolean("hideGuards");
                this.HideDeadlines = information.GetBoolean("hideDeadlines");
                this.UnrollDistributions = information.GetBoolean("unrollDistributions");
                this.DoNotOptimizeVariables = information.GetBoolean("doNotOptimizeVariables");
                this.ShowHelp = information.GetBoolean("showHelp");
            }

            /// <summary>
            /// Writes the raw fields, not the properties, under exactly the keys the serialization
            /// constructor reads.
            /// </summary>
            public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            {
                info.AddValue("inputFiles", this.inputFiles);
                info.AddValue("inputFormalism", this.inputFormalism);
                info.AddValue("doNotPromptOverwrite", this.doNotPromptOverwrite);
                info.AddValue("outputFile", this.outputFile);
                info.AddValue("invokeDot", this.invokeDot);
                info.AddValue("dotFormat", this.dotFormat);
                info.AddValue("dotOutputFile", this.dotOutputFile);
                info.AddValue("deleteOutput", this.deleteOutput);
                info.AddValue("flattenModel", this.flattenModel);
                info.AddValue("openOutput", this.openOutput);
                info.AddValue("hideInvariants", this.hideInvariants);
                info.AddValue("hideLocationLabels", this.hideLocationLabels);
                info.AddValue("hideRates", this.hideRates);
                info.AddValue("hideGuards", this.hideGuards);
                info.AddValue("hideDeadlines", this.hideDeadlines);
                info.AddValue("unrollDistributions", this.unrollDistributions);
                info.AddValue("doNotOptimizeVariables", this.doNotOptimizeVariables);
                info.AddValue("showHelp", this.showHelp);
            }

            /// <summary>
            /// Rejects null with ArgumentNullException and any non-MostaParams object with
            /// ArgumentException. It then assigns each value through its setter, so notification
            /// and validation run for every value that changes. InputFiles is assigned by
            /// reference, so both instances share one array.
            /// </summary>
            public override void Load(IParameterObject parameters)
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException("parameters");
                }
                MostaParams other = parameters as MostaParams;
                if (other == null)
                {
                    throw new ArgumentException();
                }

                this.InputFiles = other.inputFiles;
                this.InputFormalism = other.inputFormalism;
                this.DoNotPromptOverwrite = other.doNotPromptOverwrite;
                this.OutputFile = other.outputFile;
                this.InvokeDot = other.invokeDot;
                this.DotFormat = other.dotFormat;
                this.DotOutputFile = other.dotOutputFile;
                this.DeleteOutput = other.deleteOutput;
                this.FlattenModel = other.flattenModel;
                this.OpenOutput = other.openOutput;
                this.HideInvariants = other.hideInvariants;
                this.HideLocationLabels = other.hideLocationLabels;
                this.HideRates = other.hideRates;
                this.HideGuards = other.hideGuards;
                this.HideDeadlines = other.hideDeadlines;
                this.UnrollDistributions = other.unrollDistributions;
                this.DoNotOptimizeVariables = other.doNotOptimizeVariables;
                this.ShowHelp = other.ShowHelp;
            }

            public override object Clone()
            {
                return new MostaParams(this);
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category(""), System.ComponentModel.Description("Specifies the input files.")]
            [ParameterAttribute(null, Placeholder = "files")]
            public string[] InputFiles
            {
                get
                {
                    return this.inputFiles;
                }
                set
                {
                    // Arrays are compared by reference here, so assigning a new array with equal
                    // contents still counts as a change and triggers validation again.
                    if (this.inputFiles != value)
                    {
                        this.inputFiles = value;
                        this.OnPropertyChanged("InputFiles");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category(""), System.ComponentModel.Description("The input formalism to use. If omitted, the input formalism is selected based on the input file names.")]
            [ParameterAttribute("input", Shortcut = "I"), InputToolchain]
            public Guid InputFormalism
            {
                get
                {
                    return this.inputFormalism;
                }
                set
                {
                    if (this.inputFormalism != value)
                    {
                        this.inputFormalism = value;
                        this.OnPropertyChanged("InputFormalism");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category(""), System.ComponentModel.Description("Specifies the file to write the dot representation to.")]
            [ParameterAttribute("output", Shortcut = "O", Placeholder = "file")]
            public string OutputFile
            {
                get
                {
                    return this.outputFile;
                }
                set
                {
                    if (this.outputFile != value)
                    {
                        this.outputFile = value;
                        this.OnPropertyChanged("OutputFile");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category(""), System.ComponentModel.Description("Show usage information.")]
            [ParameterAttribute("help", Shortcut = "?")]
            public bool ShowHelp
            {
                get
                {
                    return this.showHelp;
                }
                set
                {
                    if (this.showHelp != value)
                    {
                        this.showHelp = value;
                        this.OnPropertyChanged("ShowHelp");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category(""), System.ComponentModel.Description("Suppresses prompting to confirm you want to overwrite an existing file.")]
            [ParameterAttribute("no-prompt-overwrite", Shortcut = "Y")]
            public bool DoNotPromptOverwrite
            {
                get
                {
                    return this.doNotPromptOverwrite;
                }
                set
                {
                    if (this.doNotPromptOverwrite != value)
                    {
                        this.doNotPromptOverwrite = value;
                        this.OnPropertyChanged("DoNotPromptOverwrite");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category("Automata Options"), System.ComponentModel.Description("Flatten the model.")]
            [ParameterAttribute("flatten", Shortcut = "F")]
            public bool FlattenModel
            {
                get
                {
                    return this.flattenModel;
                }
                set
                {
                    if (this.flattenModel != value)
                    {
                        this.flattenModel = value;
                        this.OnPropertyChanged("FlattenModel");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category(""), System.ComponentModel.Description("Try to find the dot executable and automatically invoke it on the output, using the specified output format and creating a file with the specified name.")]
            [ParameterAttribute("dot", Shortcut = "D")]
            public bool InvokeDot
            {
                get
                {
                    return this.invokeDot;
                }
                set
                {
                    if (this.invokeDot != value)
                    {
                        this.invokeDot = value;
                        this.OnPropertyChanged("InvokeDot");
                    }
                }
            }

            /// <summary>
            /// DotFormat and DotOutputFile share the parameter name "dot" with InvokeDot, with
            /// DotFormat at Index 1 and DotOutputFile at Index 2.
            /// </summary>
            [System.ComponentModel.Browsable(true)]
            [ParameterAttribute("dot", Placeholder = "format", Index = 1)]
            public string DotFormat
            {
                get
                {
                    return this.dotFormat;
                }
                set
                {
                    if (this.dotFormat != value)
                    {
                        this.dotFormat = value;
                        this.OnPropertyChanged("DotFormat");
                    }
                }
            }

            [System.ComponentModel.Browsable(true)]
            [ParameterAttribute("dot", Placeholder = "file", Index = 2)]
            public string DotOutputFile
            {
                get
                {
                    return this.dotOutputFile;
                }
                set
                {
                    if (this.dotOutputFile != value)
                    {
                        this.dotOutputFile = value;
                        this.OnPropertyChanged("DotOutputFile");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category(""), System.ComponentModel.Description("Delete the output file when done. Useful when invoking dot automatically.")]
            [ParameterAttribute("delete-output", Shortcut = "X")]
            public bool DeleteOutput
            {
                get
                {
                    return this.deleteOutput;
                }
                set
                {
                    if (this.deleteOutput != value)
                    {
                        this.deleteOutput = value;
                        this.OnPropertyChanged("DeleteOutput");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category(""), System.ComponentModel.Description("Try to open the final output (i.e. the result of running dot if it is invoked, or the output file otherwise).")]
            [ParameterAttribute("open-output", Shortcut = "E")]
            public bool OpenOutput
            {
                get
                {
                    return this.openOutput;
                }
                set
                {
                    if (this.openOutput != value)
                    {
                        this.openOutput = value;
                        this.OnPropertyChanged("OpenOutput");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category("Automata Options"), System.ComponentModel.Description("Do not show location invariants.")]
            [ParameterAttribute("no-invariants")]
            public bool HideInvariants
            {
                get
                {
                    return this.hideInvariants;
                }
                set
                {
                    if (this.hideInvariants != value)
                    {
                        this.hideInvariants = value;
                        this.OnPropertyChanged("HideInvariants");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category("Automata Options"), System.ComponentModel.Description("Do not label locations with their Modest process behaviour.")]
            [ParameterAttribute("no-location-labels", Shortcut = "S")]
            public bool HideLocationLabels
            {
                get
                {
                    return this.hideLocationLabels;
                }
                set
                {
                    if (this.hideLocationLabels != value)
                    {
                        this.hideLocationLabels = value;
                        this.OnPropertyChanged("HideLocationLabels");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category("Automata Options"), System.ComponentModel.Description("Do not show edge rates.")]
            [ParameterAttribute("no-rates")]
            public bool HideRates
            {
                get
                {
                    return this.hideRates;
                }
                set
                {
                    if (this.hideRates != value)
                    {
                        this.hideRates = value;
                        this.OnPropertyChanged("HideRates");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category("Automata Options"), System.ComponentModel.Description("Do not show guards.")]
            [ParameterAttribute("no-guards")]
            public bool HideGuards
            {
                get
                {
                    return this.hideGuards;
                }
                set
                {
                    if (this.hideGuards != value)
                    {
                        this.hideGuards = value;
                        this.OnPropertyChanged("HideGuards");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category("Automata Options"), System.ComponentModel.Description("Do not show deadlines.")]
            [ParameterAttribute("no-deadlines")]
            public bool HideDeadlines
            {
                get
                {
                    return this.hideDeadlines;
                }
                set
                {
                    if (this.hideDeadlines != value)
                    {
                        this.hideDeadlines = value;
                        this.OnPropertyChanged("HideDeadlines");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category("Automata Options"), System.ComponentModel.Description("Unroll finite probability distributions.")]
            [ParameterAttribute("unroll-distributions", Shortcut = "R")]
            public bool UnrollDistributions
            {
                get
                {
                    return this.unrollDistributions;
                }
                set
                {
                    if (this.unrollDistributions != value)
                    {
                        this.unrollDistributions = value;
                        this.OnPropertyChanged("UnrollDistributions");
                    }
                }
            }

            [System.ComponentModel.Browsable(true), System.ComponentModel.Category("Automata Options"), System.ComponentModel.Description("Suppresses optimization of the set of variables of the model.")]
            [ParameterAttribute("no-variable-optimization")]
            public bool DoNotOptimizeVariables
            {
                get
                {
                    return this.doNotOptimizeVariables;
                }
                set
                {
                    if (this.doNotOptimizeVariables != value)
                    {
                        this.doNotOptimizeVariables = value;
                        this.OnPropertyChanged("DoNotOptimizeVariables");
                    }
                }
            }

            /// <summary>
            /// After the base notification, validation messages are stored through the indexer
            /// under a property name, and null clears them. Each check runs only when a property it
            /// depends on has changed.
            /// </summary>
            protected override void OnPropertyChanged(string propertyName)
            {
                base.OnPropertyChanged(propertyName);

                // DOT format
                if (propertyName == "DotFormat" || propertyName == "OutputFile")
                {
                    // This check depends on two properties, so it runs again when either one
                    // changes. It compares OutputFile only with null, e.g. format "png" with
                    // OutputFile null records the message, while an empty OutputFile clears it.
                    if (!string.IsNullOrEmpty(this.dotFormat) && this.outputFile == null)
                    {
                        this["DotFormat"] = "DOT can only be invoked when an output file is specified.";
                    }
                    else
                    {
                        this["DotFormat"] = null;
                    }
                }

                // output file
                if (propertyName == "OutputFile")
                {
                    // A null or empty output file clears the message; otherwise CanWriteFile
                    // decides.
                    if (!string.IsNullOrEmpty(this.outputFile) && !CommandLineHelper.CanWriteFile(this.outputFile))
                    {
                        this["OutputFile"] = "Cannot write to file \"" + this.outputFile + "\".";
                    }
                    else
                    {
                        this["OutputFile"] = null;
                    }
                }

                // input files
                if (propertyName == "InputFiles")
                {
                    // Files are checked in order, and the first missing or unreadable one sets the
                    // message and stops the loop. For example, with a.modest present and b.modest
                    // absent, only b.modest is reported. A null array counts as valid.
                    bool ok = true;
                    if (this.inputFiles != null)
                    {
                        foreach (var inputFile in this.inputFiles)
                        {
                            // Existence is tested before readability, so a missing file always
                            // gets the "not found" message rather than "Cannot read".
                            if (!File.Exists(inputFile))
                            {
                                this["InputFiles"] = "File \"" + inputFile + "\" not found.";
                                ok = false;
                                break;
                            }
                            else if (!CommandLineHelper.CanReadFile(inputFile))
                            {
                                this["InputFiles"] = "Cannot read file \"" + inputFile + "\".";
                                ok = false;
                                break;
                            }
                        }
                    }
                    if (ok)
                    {
                        this["InputFiles"] = null;
                    }
                }
            }
        }
    }
}
