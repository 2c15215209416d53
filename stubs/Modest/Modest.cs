// Stand-in for the Modest Toolset's Modest.dll: configuration, components, parameters and the command line.
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Modest.Modularity;

namespace Modest
{
    public static class Utilities
    {
        public static bool IsRunningOnUnixOrMac => !OperatingSystem.IsWindows();

        public static string FindExecutableOnUnixOrMac(string name)
        {
            var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator);
            return folders.Where(f => f.Length > 0).Select(f => Path.Combine(f, name)).FirstOrDefault(File.Exists);
        }
    }

    public static class Configuration
    {
        private static readonly Dictionary<string, Hashtable> sections = new();

        public static void Initialize(string name, string path)
        {
            path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name, name + ".ini");
            var section = new Hashtable();
            foreach (var rawLine in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var line = rawLine.Split(';')[0].Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    sections[line.Substring(1, line.Length - 2).Trim()] = section = new Hashtable();
                }
                else if (equals > 0)
                {
                    section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        // The section as a table that answers null for a key it lacks.
        public static Hashtable Get(string section) => sections.TryGetValue(section, out var result) ? result : new Hashtable();
    }

    public interface IModel
    {
    }

    public interface IParameterObject
    {
    }

    public static class ParameterObjectExtensions
    {
        public static void SetValue(this IParameterObject parameters, string name, object value) => TypeDescriptor.GetProperties(parameters)[name].SetValue(parameters, value);
    }

    [Serializable]
    public abstract class ParameterObject : IParameterObject, ISerializable, IDataErrorInfo
    {
        private readonly Dictionary<string, string> errors = new();

        protected ParameterObject()
        {
        }

        protected ParameterObject(IParameterObject other) => this.Load(other);

        protected ParameterObject(SerializationInfo information, StreamingContext context)
        {
        }

        public string Error => this.errors.Count == 0 ? null : string.Join(Environment.NewLine, this.errors.Values);

        public string this[string propertyName]
        {
            get => this.errors.TryGetValue(propertyName, out var error) ? error : null;
            set
            {
                this.errors.Remove(propertyName);
                if (value != null)
                {
                    this.errors[propertyName] = value;
                }
            }
        }

        public abstract void Load(IParameterObject parameters);

        public abstract object Clone();

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
        }
    }

    public sealed class OperationState
    {
        private readonly int interval;
        private OperationState parent;
        private double offset;
        private double weight = 1;
        private string status;
        private double progress;
        private DateTime lastReport;

        public OperationState(CancellationToken cancellationToken, int interval)
        {
            this.CancellationToken = cancellationToken;
            this.interval = interval;
        }

        // Raised when the status changes, or the progress after at least the interval.
        public event EventHandler Changed;

        public CancellationToken CancellationToken { get; }

        public string Status
        {
            get => this.status;
            set
            {
                this.status = value;
                if (this.parent != null)
                {
                    this.parent.Status = value;
                }
                else
                {
                    this.Report();
                }
            }
        }

        public double Progress
        {
            get => this.progress;
            set
            {
                this.progress = value;
                if (this.parent != null)
                {
                    this.parent.Progress = this.offset + this.weight * value;
                }
                else if ((DateTime.UtcNow - this.lastReport).TotalMilliseconds >= this.interval)
                {
                    this.Report();
                }
            }
        }

        public void MarkCompleted() => this.Progress = 1;

        public OperationState[] Bind(params int[] weights)
        {
            double total = weights.Sum();
            return weights.Select((weight, i) => new OperationState(this.CancellationToken, this.interval) { parent = this, offset = weights.Take(i).Sum() / total, weight = weight / total }).ToArray();
        }

        private void Report()
        {
            this.lastReport = DateTime.UtcNow;
            this.Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Modest.Modularity
{
    public sealed class Components
    {
        private readonly Dictionary<Guid, object> components = new();

        public static Components Instance { get; } = new Components();

        public object this[Guid id] => this.components.TryGetValue(id, out var component) ? component : null;

        public object GetRequired(Guid id) => this[id] ?? throw new MissingComponentException(id);

        public IEnumerable<T> GetComponents<T>() => this.components.Values.OfType<T>();

        public void LoadPlugin(string fileName)
        {
            var path = Path.Combine(AppContext.BaseDirectory, fileName);
            if (!File.Exists(path))
            {
                return;
            }
            foreach (var type in Assembly.LoadFrom(path).GetExportedTypes())
            {
                if (type.IsClass && !type.IsAbstract && type.IsDefined(typeof(GuidAttribute)))
                {
                    this.components[type.GUID] = Activator.CreateInstance(type);
                }
            }
        }
    }

    public sealed class MissingComponentException : Exception
    {
        public MissingComponentException(Guid componentId)
        {
            this.ComponentId = componentId;
        }

        public Guid ComponentId { get; }
    }

    public interface IOutputHandler
    {
        void Error(string message);
    }

    public interface IInputFormalism
    {
        string Name { get; }

        string[] FileExtensions { get; }
    }

    public interface IInputToolchain : IInputFormalism
    {
        IParameterObject GetDefaultInputParameters();

        IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState state, IOutputHandler errors);
    }

    public interface IExportConversion
    {
        IParameterObject GetDefaultConversionParameters();

        bool Export(IParameterObject parameters, IModel model, Stream stream, OperationState state, IOutputHandler errors);
    }

    public interface ITransformation
    {
        IParameterObject GetDefaultParameters();

        IModel Transform(IParameterObject parameters, IModel model, OperationState state, IOutputHandler errors);
    }

    public sealed class TransformationGraph
    {
        private readonly Guid[] steps;

        public TransformationGraph(params Guid[] steps) => this.steps = steps.Where(step => step != Guid.Empty).ToArray();

        public Func<Guid, IParameterObject> GetDefaultParameters()
        {
            var parameters = this.steps.ToDictionary(step => step, step => Step(step).GetDefaultParameters());
            return step => parameters[step];
        }

        public IModel[] Execute(IModel model, Func<Guid, IParameterObject> parameters, OperationState state, IOutputHandler errors)
        {
            var stepStates = state.Bind(this.steps.Select(step => 1).ToArray());
            for (int i = 0; i < this.steps.Length; i++)
            {
                if (state.CancellationToken.IsCancellationRequested)
                {
                    errors.Error("Operation cancelled.");
                    return null;
                }
                model = Step(this.steps[i]).Transform(parameters(this.steps[i]), model, stepStates[i], errors);
                if (model == null)
                {
                    return null;
                }
                stepStates[i].MarkCompleted();
            }
            return new[] { model };
        }

        private static ITransformation Step(Guid step) => (ITransformation)Components.Instance.GetRequired(step);
    }
}

namespace Modest.CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParameterAttribute : Attribute
    {
        public ParameterAttribute(string name) => this.Name = name;

        public string Name { get; }

        public string Shortcut { get; set; }

        public string Placeholder { get; set; }

        public int Index { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputToolchainAttribute : Attribute
    {
    }

    public sealed class CommandLineParser
    {
        private readonly Type type;
        private readonly List<(PropertyInfo Property, ParameterAttribute Parameter)> parameters;

        public CommandLineParser(Type type)
        {
            this.type = type;
            this.parameters = (from property in type.GetProperties()
                               let parameter = property.GetCustomAttribute<ParameterAttribute>()
                               where parameter != null
                               orderby parameter.Index
                               select (property, parameter)).ToList();
        }

        public void Parse(object target, string[] args)
        {
            var others = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (!arg.StartsWith("-"))
                {
                    others.Add(arg);
                    continue;
                }
                var option = this.parameters.FirstOrDefault(p => p.Parameter.Name != null && p.Parameter.Index == 0 && (arg == "--" + p.Parameter.Name || (p.Parameter.Shortcut != null && arg == "-" + p.Parameter.Shortcut)));
                if (option.Property == null)
                {
                    throw new ParsingException("Unknown option \"" + arg + "\".");
                }
                foreach (var (property, _) in this.parameters.Where(p => p.Parameter.Name == option.Parameter.Name))
                {
                    if (property.PropertyType == typeof(bool))
                    {
                        property.SetValue(target, true);
                    }
                    else if (++i < args.Length)
                    {
                        property.SetValue(target, Convert(property, args[i]));
                    }
                    else
                    {
                        throw new ParsingException("Option \"" + arg + "\" needs a value.");
                    }
                }
            }
            this.parameters.FirstOrDefault(p => p.Parameter.Name == null).Property?.SetValue(target, others.ToArray());
        }

        public void PrintUsageInformation()
        {
            var rest = this.parameters.FirstOrDefault(p => p.Parameter.Name == null).Parameter;
            Console.WriteLine(this.type.GetCustomAttribute<DescriptionAttribute>()?.Description);
            Console.WriteLine();
            Console.WriteLine("Usage: " + CommandLineHelper.ExecutableName + " [options]" + (rest == null ? string.Empty : " <" + rest.Placeholder + ">"));
            var options = from p in this.parameters
                          where p.Parameter.Name != null && p.Parameter.Index == 0
                          let placeholders = from q in this.parameters where q.Parameter.Name == p.Parameter.Name && q.Parameter.Placeholder != null select " <" + q.Parameter.Placeholder + ">"
                          select new
                          {
                              Text = "--" + p.Parameter.Name + (p.Parameter.Shortcut == null ? string.Empty : ", -" + p.Parameter.Shortcut) + string.Concat(placeholders),
                              Category = p.Property.GetCustomAttribute<CategoryAttribute>()?.Category ?? string.Empty,
                              Description = p.Property.GetCustomAttribute<DescriptionAttribute>()?.Description,
                          };
            int width = options.Max(option => option.Text.Length);
            foreach (var category in options.GroupBy(option => option.Category).OrderBy(group => group.Key != string.Empty))
            {
                Console.WriteLine();
                Console.WriteLine((category.Key == string.Empty ? "Options" : category.Key) + ":");
                foreach (var option in category)
                {
                    Console.WriteLine("  " + option.Text.PadRight(width) + "  " + option.Description);
                }
            }
        }

        private static object Convert(PropertyInfo property, string value)
        {
            if (!property.IsDefined(typeof(InputToolchainAttribute)))
            {
                return TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value);
            }
            var toolchain = Components.Instance.GetComponents<IInputToolchain>().FirstOrDefault(t => t.Name == value);
            return toolchain?.GetType().GUID ?? (Guid.TryParse(value, out var id) ? id : throw new ParsingException("Unknown input formalism \"" + value + "\"."));
        }

        public sealed class ParsingException : Exception
        {
            public ParsingException(string message)
                : base(message)
            {
            }
        }
    }

    public sealed class ConsoleOutputHandler : IOutputHandler
    {
        public static ConsoleOutputHandler Instance { get; } = new ConsoleOutputHandler();

        public void Error(string message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class CommandLineHelper
    {
        public static string ExecutableName => Assembly.GetEntryAssembly().GetName().Name;

        public static IInputToolchain SelectInputToolchain(string[] files)
        {
            if (files == null || files.Length == 0)
            {
                Console.Error.WriteLine("Error: No input files given.");
                return null;
            }
            var toolchain = Components.Instance.GetComponents<IInputToolchain>().FirstOrDefault(t => files.All(file => t.FileExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())));
            if (toolchain == null)
            {
                Console.Error.WriteLine("Error: No input formalism reads these files; use --input to choose one.");
            }
            return toolchain;
        }

        public static void UsingInputStreams(string[] files, Action<Stream[]> action)
        {
            var streams = files.Select(File.OpenRead).ToArray();
            try
            {
                action(streams);
            }
            finally
            {
                Array.ForEach(streams, stream => stream.Dispose());
            }
        }

        public static Stream OpenOutputStream(string path, bool prompt)
        {
            if (path == null)
            {
                return Console.OpenStandardOutput();
            }
            if (prompt && File.Exists(path))
            {
                Console.Write("Overwrite \"" + path + "\"? (y/n) ");
                if (Console.ReadLine()?.Trim().ToLowerInvariant() != "y")
                {
                    return null;
                }
            }
            return File.Create(path);
        }

        public static bool CanReadFile(string path)
        {
            try
            {
                File.OpenRead(path).Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CanWriteFile(string path) => Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path)));

        public static void BindToConsole(OperationState state) => state.Changed += (sender, e) => Console.Error.WriteLine("[{0,3}%] {1}", (int)(state.Progress * 100), state.Status);
    }
}
