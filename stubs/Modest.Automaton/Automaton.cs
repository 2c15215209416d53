// Stand-in for the Modest Toolset's Modest.Automaton.dll: the automata model, its dot export and transformations.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Modest.Modularity;

namespace Modest.Automata
{
    public sealed class Network : IModel
    {
        public List<Automaton> Automata { get; } = new();
    }

    public sealed class Automaton
    {
        public string Name { get; set; }

        public List<Location> Locations { get; } = new();

        public Location Initial { get; set; }

        // The automaton of the states reachable from the initial one, each a location named by its label; null when cancelled.
        public static Automaton Explore<T>(string name, T initial, Func<T, string> label, Func<T, string> invariant, Func<T, IEnumerable<(Edge Edge, T[] Targets)>> moves, CancellationToken cancellation)
        {
            var automaton = new Automaton { Name = name };
            var found = new Dictionary<string, Location>();
            var queue = new Queue<(Location Location, T State)>();
            Func<T, Location> get = state =>
            {
                string text = label(state);
                if (!found.TryGetValue(text, out var location))
                {
                    found[text] = location = new Location { Label = text, Invariant = invariant(state) };
                    automaton.Locations.Add(location);
                    queue.Enqueue((location, state));
                }
                return location;
            };
            automaton.Initial = get(initial);
            while (queue.Count > 0 && !cancellation.IsCancellationRequested)
            {
                var (location, state) = queue.Dequeue();
                foreach (var (edge, targets) in moves(state))
                {
                    for (int k = 0; k < targets.Length; k++)
                    {
                        edge.Branches[k].Target = get(targets[k]);
                    }
                    location.Edges.Add(edge);
                }
            }
            return cancellation.IsCancellationRequested ? null : automaton;
        }
    }

    public sealed class Location
    {
        public string Label { get; set; }

        public string Invariant { get; set; }

        public List<Edge> Edges { get; } = new();
    }

    public sealed class Edge
    {
        public string Action { get; set; } = "tau";

        public string Guard { get; set; }

        public string Deadline { get; set; }

        public string Rate { get; set; }

        public List<Branch> Branches { get; } = new();
    }

    public sealed class Branch
    {
        public double Probability { get; set; } = 1;

        public List<(string Variable, string Expression)> Assignments { get; set; } = new();

        public Location Target { get; set; }
    }

    // What the input formalisms share: each file is read in turn into one network.
    public abstract class InputToolchain : IInputToolchain
    {
        protected InputToolchain(string name, params string[] fileExtensions)
        {
            this.Name = name;
            this.FileExtensions = fileExtensions;
        }

        public string Name { get; }

        public string[] FileExtensions { get; }

        public IParameterObject GetDefaultInputParameters() => null;

        public IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState state, IOutputHandler errors)
        {
            state.Status = "Reading " + this.Name + " model...";
            var network = new Network();
            var names = fileNames.ToArray();
            for (int i = 0; i < streams.Length; i++)
            {
                try
                {
                    this.Read(new StreamReader(streams[i]).ReadToEnd(), network);
                }
                catch (ModelException x)
                {
                    errors.Error(names[i] + "(" + x.Line + "): " + x.Message);
                    return null;
                }
            }
            return network;
        }

        protected abstract void Read(string text, Network network);
    }

    public sealed class ModelException : Exception
    {
        public ModelException(string message, int line)
            : base(message)
        {
            this.Line = line;
        }

        public int Line { get; }
    }

    public static class Expressions
    {
        public static string Join(string separator, IEnumerable<string> parts)
        {
            var given = parts.Where(part => part != null).ToList();
            return given.Count == 0 ? null : string.Join(separator, given);
        }

        public static IEnumerable<string> Split(string text, char separator)
        {
            int depth = 0, start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || (text[i] == separator && depth == 0))
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
                else
                {
                    depth += text[i] == '(' ? 1 : text[i] == ')' ? -1 : 0;
                }
            }
        }
    }

    public sealed class DotParameters : IParameterObject
    {
        public bool ShowInvariants { get; set; } = true;

        public bool ShowLocationLabels { get; set; } = true;

        public bool ShowRates { get; set; } = true;

        public bool ShowGuards { get; set; } = true;

        public bool ShowDeadlines { get; set; } = true;
    }

    [Guid("34F6DA68-FAC7-4984-B419-6D891B85FFB7")]
    public sealed class DotExport : IExportConversion
    {
        public IParameterObject GetDefaultConversionParameters() => new DotParameters();

        public bool Export(IParameterObject parameters, IModel model, Stream stream, OperationState state, IOutputHandler errors)
        {
            var show = (DotParameters)parameters;
            state.Status = "Writing dot output...";
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
            {
                writer.WriteLine("digraph {");
                var automata = ((Network)model).Automata;
                for (int a = 0; a < automata.Count; a++)
                {
                    var ids = automata[a].Locations.Select((location, i) => (location, i)).ToDictionary(x => x.location, x => "a" + a + "l" + x.i);
                    writer.WriteLine("  subgraph cluster{0} {{\n    label={1};\n    a{0}i [shape=point];\n    a{0}i -> {2};", a, Label(automata[a].Name), ids[automata[a].Initial]);
                    int point = 0;
                    foreach (var (location, id) in ids)
                    {
                        writer.WriteLine("    {0} [label={1}];", id, Label(show.ShowLocationLabels ? location.Label : id.Substring(id.IndexOf('l') + 1), show.ShowInvariants ? Wrap("invariant", location.Invariant) : null));
                        foreach (var edge in location.Edges)
                        {
                            var branch = edge.Branches[0];
                            var lines = new[] { show.ShowGuards ? Wrap("when", edge.Guard) : null, show.ShowDeadlines ? Wrap("urgent", edge.Deadline) : null, show.ShowRates ? Wrap("rate", edge.Rate) : null, edge.Action };
                            if (edge.Branches.Count == 1 && branch.Probability == 1)
                            {
                                writer.WriteLine("    {0} -> {1} [label={2}];", id, ids[branch.Target], Label(lines.Append(Assignments(branch)).ToArray()));
                                continue;
                            }
                            string pointId = "a" + a + "p" + point++;
                            writer.WriteLine("    {0} [shape=point];\n    {1} -> {0} [arrowhead=none, label={2}];", pointId, id, Label(lines));
                            foreach (var target in edge.Branches)
                            {
                                writer.WriteLine("    {0} -> {1} [label={2}];", pointId, ids[target.Target], Label(Math.Round(target.Probability, 4).ToString(CultureInfo.InvariantCulture), Assignments(target)));
                            }
                        }
                    }
                    writer.WriteLine("  }");
                }
                writer.WriteLine("}");
            }
            return true;
        }

        private static string Wrap(string keyword, string expression) => expression == null ? null : keyword + "(" + expression + ")";

        private static string Assignments(Branch branch) => branch.Assignments.Count == 0 ? null : "{= " + string.Join(", ", branch.Assignments.Select(x => x.Variable + " = " + x.Expression)) + " =}";

        // A quoted dot label of the lines that are not null.
        private static string Label(params string[] lines) => "\"" + string.Join("\\n", lines.Where(line => line != null).Select(line => line.Replace("\\", "\\\\").Replace("\"", "\\\""))) + "\"";
    }

    [Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC")]
    public sealed class Unroll : ITransformation
    {
        private static readonly Regex DiscreteUniform = new Regex(@"^\s*DiscreteUniform\s*\(\s*(-?\d+)\s*,\s*(-?\d+)\s*\)\s*$");

        public IParameterObject GetDefaultParameters() => null;

        public IModel Transform(IParameterObject parameters, IModel model, OperationState state, IOutputHandler errors)
        {
            state.Status = "Unrolling distributions...";
            foreach (var edge in ((Network)model).Automata.SelectMany(automaton => automaton.Locations).SelectMany(location => location.Edges))
            {
                var branches = edge.Branches.SelectMany(Expand).ToList();
                edge.Branches.Clear();
                edge.Branches.AddRange(branches);
            }
            return model;
        }

        // One branch for each value of the first DiscreteUniform, each unrolled in turn.
        private static IEnumerable<Branch> Expand(Branch branch)
        {
            int index = branch.Assignments.FindIndex(x => DiscreteUniform.IsMatch(x.Expression));
            if (index < 0)
            {
                return new[] { branch };
            }
            var match = DiscreteUniform.Match(branch.Assignments[index].Expression);
            int low = int.Parse(match.Groups[1].Value), count = int.Parse(match.Groups[2].Value) - low + 1;
            return Enumerable.Range(low, count).SelectMany(value => Expand(new Branch { Probability = branch.Probability / count, Assignments = branch.Assignments.Select((x, i) => i == index ? (x.Variable, value.ToString()) : x).ToList(), Target = branch.Target }));
        }
    }

    [Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7")]
    public sealed class Flatten : ITransformation
    {
        public IParameterObject GetDefaultParameters() => null;

        public IModel Transform(IParameterObject parameters, IModel model, OperationState state, IOutputHandler errors)
        {
            state.Status = "Flattening...";
            var automata = ((Network)model).Automata;
            var alphabets = automata.Select(automaton => automaton.Locations.SelectMany(location => location.Edges).Select(edge => edge.Action).ToHashSet()).ToList();
            var product = Automaton.Explore(string.Join(" || ", automata.Select(automaton => automaton.Name)), automata.Select(automaton => automaton.Initial).ToArray(), parts => string.Join(" || ", parts.Select(part => part.Label)), parts => Expressions.Join(" && ", parts.Select(part => part.Invariant)), parts => Moves(parts, alphabets), state.CancellationToken);
            if (product == null)
            {
                errors.Error("Operation cancelled.");
                return null;
            }
            return new Network { Automata = { product } };
        }

        // An edge moves alone, or with one edge of its action from every other automaton that has it, led by the first of them.
        private static IEnumerable<(Edge Edge, Location[][] Targets)> Moves(Location[] parts, List<HashSet<string>> alphabets)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                foreach (var first in parts[i].Edges)
                {
                    var movers = Enumerable.Range(0, parts.Length).Where(j => j == i || (first.Action != "tau" && alphabets[j].Contains(first.Action))).ToArray();
                    var combinations = movers.Skip(1).Aggregate(new[] { new[] { first } }.AsEnumerable(), (done, j) => from c in done from e in parts[j].Edges where e.Action == first.Action select c.Append(e).ToArray());
                    foreach (var edges in movers[0] == i ? combinations : new Edge[0][])
                    {
                        var edge = new Edge { Action = first.Action, Guard = Expressions.Join(" && ", edges.Select(e => e.Guard)), Deadline = Expressions.Join(" && ", edges.Select(e => e.Deadline)), Rate = Expressions.Join(" * ", edges.Select(e => e.Rate)) };
                        var branches = new[] { (Branch: new Branch(), Target: parts) }.AsEnumerable();
                        for (int k = 0; k < movers.Length; k++)
                        {
                            int mover = movers[k];
                            branches = (from b in branches
                                        from e in edges[k].Branches
                                        select (new Branch { Probability = b.Branch.Probability * e.Probability, Assignments = b.Branch.Assignments.Concat(e.Assignments).ToList() }, b.Target.Select((part, j) => j == mover ? e.Target : part).ToArray())).ToList();
                        }
                        edge.Branches.AddRange(branches.Select(b => b.Branch));
                        yield return (edge, branches.Select(b => b.Target).ToArray());
                    }
                }
            }
        }
    }

    public sealed class StaParameters : IParameterObject
    {
        public bool OptimizeVariables { get; set; } = true;
    }

    [Guid("10D9051D-FA26-468F-B138-60F26C729037")]
    public sealed class Sta : ITransformation
    {
        public IParameterObject GetDefaultParameters() => new StaParameters();

        public IModel Transform(IParameterObject parameters, IModel model, OperationState state, IOutputHandler errors)
        {
            if (!((StaParameters)parameters).OptimizeVariables)
            {
                return model;
            }
            state.Status = "Optimising variables...";
            var locations = ((Network)model).Automata.SelectMany(automaton => automaton.Locations).ToList();
            var edges = locations.SelectMany(location => location.Edges).ToList();
            var assignments = edges.SelectMany(edge => edge.Branches).SelectMany(branch => branch.Assignments).ToList();
            var read = locations.Select(location => location.Invariant).Concat(edges.SelectMany(edge => new[] { edge.Guard, edge.Deadline, edge.Rate })).Where(text => text != null).ToList();
            var unread = assignments.Select(x => x.Variable).Distinct()
                .Where(v => !read.Concat(from x in assignments where x.Variable != v select x.Expression).Any(text => Regex.IsMatch(text, @"\b" + Regex.Escape(v) + @"\b"))).ToHashSet();
            foreach (var branch in edges.SelectMany(edge => edge.Branches))
            {
                branch.Assignments.RemoveAll(x => unread.Contains(x.Variable));
            }
            return model;
        }
    }
}
