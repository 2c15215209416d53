// Stand-in for the Modest Toolset's Modest.Language.dll: reads a subset of Modest into automata.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Modest.Automata;
using Modest.Modularity;

namespace Modest.Language
{
    [Guid("BC4B1A96-D777-4482-888B-390E7A456446")]
    public sealed class ModestToolchain : IInputToolchain
    {
        public string Name
        {
            get
            {
                return "modest";
            }
        }

        public string[] FileExtensions
        {
            get
            {
                return new[] { ".modest" };
            }
        }

        public IParameterObject GetDefaultInputParameters()
        {
            return null;
        }

        public IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState state, IOutputHandler errors)
        {
            state.Status = "Reading Modest model...";
            var network = new Network();
            var names = fileNames.ToArray();
            for (int i = 0; i < streams.Length; i++)
            {
                var parser = new Parser(new StreamReader(streams[i]).ReadToEnd());
                try
                {
                    network.Automata.AddRange(parser.ParseModel().Select(Explore));
                }
                catch (Parser.SyntaxException x)
                {
                    errors.Error(names[i] + "(" + x.Line + "): " + x.Message);
                    return null;
                }
            }
            return network;
        }

        // The automaton whose locations are the behaviours still to do, found from the initial one.
        private static Automaton Explore(Behaviour initial)
        {
            var automaton = new Automaton { Name = initial.ToString() };
            var found = new Dictionary<string, Location>();
            var queue = new Queue<(Location Location, Behaviour Behaviour)>();
            Func<Behaviour, Location> get = behaviour =>
            {
                string label = behaviour?.ToString() ?? "stop";
                if (!found.TryGetValue(label, out var location))
                {
                    found[label] = location = new Location { Label = label, Invariant = behaviour?.Invariant() };
                    automaton.Locations.Add(location);
                    queue.Enqueue((location, behaviour));
                }
                return location;
            };
            automaton.Initial = get(initial);
            while (queue.Count > 0)
            {
                var (location, behaviour) = queue.Dequeue();
                foreach (var (edge, rests) in behaviour?.Moves() ?? Enumerable.Empty<(Edge, Behaviour[])>())
                {
                    for (int k = 0; k < rests.Length; k++)
                    {
                        edge.Branches[k].Target = get(rests[k]);
                    }
                    location.Edges.Add(edge);
                }
            }
            return automaton;
        }
    }

    internal sealed class Behaviour
    {
        // One of ";", "alt", "do", "invariant", "when", "urgent", "rate", "call", "stop" and "action".
        public string Kind;

        // The expression, the process or the action.
        public string Text;

        // The parts; for an action the behaviour after each branch, null when finished.
        public Behaviour[] Parts = new Behaviour[0];

        public bool Palt;

        public double[] Weights;

        public List<(string Variable, string Expression)>[] Assignments;

        public static Behaviour Sequence(Behaviour first, Behaviour second)
        {
            return first == null ? second : new Behaviour { Kind = ";", Parts = new[] { first, second } };
        }

        public static string Join(params string[] parts)
        {
            var given = parts.Where(part => part != null).ToArray();
            return given.Length == 0 ? null : string.Join(" && ", given);
        }

        public string Invariant()
        {
            switch (this.Kind)
            {
                case "invariant":
                    return Join(this.Text, this.Parts[0].Invariant());
                case "alt":
                case "do":
                    return Join(this.Parts.Select(part => part.Invariant()).ToArray());
                case "action":
                case "stop":
                    return null;
                default:
                    return this.Parts[0].Invariant();
            }
        }

        // The edges this behaviour can take, each with the behaviour that every branch goes on as.
        public IEnumerable<(Edge Edge, Behaviour[] Rests)> Moves()
        {
            switch (this.Kind)
            {
                case "action":
                    var edge = new Edge { Action = this.Text };
                    for (int k = 0; k < this.Parts.Length; k++)
                    {
                        edge.Branches.Add(new Branch { Probability = this.Weights[k] / this.Weights.Sum(), Assignments = this.Assignments[k].ToList() });
                    }
                    return new[] { (edge, this.Parts) };
                case "stop":
                    return Enumerable.Empty<(Edge, Behaviour[])>();
                case "alt":
                    return this.Parts.SelectMany(part => part.Moves());
                case "do":
                    return this.Parts.SelectMany(part => part.Moves()).Select(move => (move.Edge, move.Rests.Select(rest => Sequence(rest, this)).ToArray()));
                case ";":
                    return this.Parts[0].Moves().Select(move => (move.Edge, move.Rests.Select(rest => Sequence(rest, this.Parts[1])).ToArray()));
                default:
                    return this.Parts[0].Moves().Select(move =>
                    {
                        move.Edge.Guard = this.Kind == "when" ? Join(this.Text, move.Edge.Guard) : move.Edge.Guard;
                        move.Edge.Deadline = this.Kind == "urgent" ? Join(this.Text, move.Edge.Deadline) : move.Edge.Deadline;
                        move.Edge.Rate = this.Kind == "rate" ? Join(this.Text, move.Edge.Rate) : move.Edge.Rate;
                        return move;
                    });
            }
        }

        // The behaviour written back in Modest.
        public override string ToString()
        {
            switch (this.Kind)
            {
                case ";":
                    return this.Parts[0] + "; " + this.Parts[1];
                case "alt":
                case "do":
                    return this.Kind + " { " + string.Concat(this.Parts.Select(part => ":: " + part + " ")) + "}";
                case "call":
                    return this.Text + "()";
                case "stop":
                    return "stop";
                case "action":
                    if (!this.Palt)
                    {
                        return this.Text + Write(this.Assignments[0]);
                    }
                    return this.Text + " palt { " + string.Concat(this.Parts.Select((part, k) => ":" + this.Weights[k].ToString(CultureInfo.InvariantCulture) + ":" + Write(this.Assignments[k]) + (part == null ? string.Empty : " " + part) + " ")) + "}";
                default:
                    return this.Kind + "(" + this.Text + ") " + this.Parts[0];
            }
        }

        private static string Write(List<(string Variable, string Expression)> assignments)
        {
            return assignments.Count == 0 ? string.Empty : " {= " + string.Join(", ", assignments.Select(x => x.Variable + " = " + x.Expression)) + " =}";
        }
    }

    internal sealed class Parser
    {
        private static readonly Regex Space = new Regex(@"\G(?:\s|//[^\n]*|/\*[\s\S]*?\*/)*");
        private static readonly Regex Word = new Regex(@"\G(?:[A-Za-z_]\w*|[0-9.]+)");
        private readonly string text;
        private readonly Dictionary<string, Behaviour> processes = new Dictionary<string, Behaviour>();
        private readonly List<(Behaviour Call, int Position)> calls = new List<(Behaviour Call, int Position)>();
        private int position;

        public Parser(string text)
        {
            this.text = text;
        }

        public List<Behaviour> ParseModel()
        {
            while (true)
            {
                if (new[] { "action", "int", "bool", "real", "clock" }.Any(this.Accept))
                {
                    this.Until(";");
                    this.position++;
                }
                else if (this.Accept("process"))
                {
                    string name = this.Name("process name");
                    this.Expect("(");
                    this.Expect(")");
                    this.Expect("{");
                    this.processes[name] = this.Sequence();
                    this.Expect("}");
                }
                else
                {
                    break;
                }
            }
            var result = this.Accept("par") ? this.Branches() : new List<Behaviour> { this.Sequence() };
            if (this.Peek() != string.Empty)
            {
                throw this.Error("End of model expected.");
            }
            foreach (var (call, callPosition) in this.calls)
            {
                if (!this.processes.TryGetValue(call.Text, out var body))
                {
                    this.position = callPosition;
                    throw this.Error("Unknown process \"" + call.Text + "\".");
                }
                call.Parts = new[] { body };
            }
            return result;
        }

        private Behaviour Sequence()
        {
            var first = this.Unary();
            return this.Accept(";") ? Behaviour.Sequence(first, this.Sequence()) : first;
        }

        private Behaviour Unary()
        {
            foreach (var kind in new[] { "alt", "do" })
            {
                if (this.Accept(kind))
                {
                    return new Behaviour { Kind = kind, Parts = this.Branches().ToArray() };
                }
            }
            foreach (var prefix in new[] { "invariant", "when", "urgent", "rate" })
            {
                if (this.Accept(prefix))
                {
                    return new Behaviour { Kind = prefix, Text = this.Bracketed(), Parts = new[] { this.Unary() } };
                }
            }
            if (this.Accept("stop"))
            {
                return new Behaviour { Kind = "stop" };
            }
            int start = this.position;
            var behaviour = new Behaviour { Kind = "action", Text = this.Name("behaviour"), Parts = new Behaviour[1], Weights = new[] { 1.0 }, Assignments = new[] { this.AssignmentsIfAny() } };
            if (behaviour.Assignments[0].Count == 0 && this.Accept("("))
            {
                this.Expect(")");
                behaviour = new Behaviour { Kind = "call", Text = behaviour.Text };
                this.calls.Add((behaviour, start));
            }
            else if (behaviour.Assignments[0].Count == 0 && this.Accept("palt"))
            {
                this.Expect("{");
                var branches = new List<(double Weight, List<(string, string)> Assignments, Behaviour Behaviour)>();
                while (this.Accept(":"))
                {
                    if (!double.TryParse(this.Name("weight"), NumberStyles.Float, CultureInfo.InvariantCulture, out var weight))
                    {
                        throw this.Error("Weight expected.");
                    }
                    this.Expect(":");
                    var assignments = this.AssignmentsIfAny();
                    branches.Add((weight, assignments, this.Peek() == ":" || this.Peek() == "}" ? null : this.Sequence()));
                }
                this.Expect("}");
                behaviour.Palt = true;
                behaviour.Weights = branches.Select(b => b.Weight).ToArray();
                behaviour.Assignments = branches.Select(b => b.Assignments).ToArray();
                behaviour.Parts = branches.Select(b => b.Behaviour).ToArray();
            }
            return behaviour;
        }

        private List<Behaviour> Branches()
        {
            this.Expect("{");
            var branches = new List<Behaviour>();
            while (this.Accept("::"))
            {
                branches.Add(this.Sequence());
            }
            this.Expect("}");
            return branches;
        }

        private List<(string Variable, string Expression)> AssignmentsIfAny()
        {
            var assignments = new List<(string Variable, string Expression)>();
            if (this.Accept("{="))
            {
                foreach (var assignment in Expressions.Split(this.Until("=}"), ','))
                {
                    int equals = assignment.IndexOf('=');
                    if (equals < 0)
                    {
                        throw this.Error("'=' expected in assignment \"" + assignment + "\".");
                    }
                    assignments.Add((assignment.Substring(0, equals).Trim(), Normalise(assignment.Substring(equals + 1))));
                }
                this.position += 2;
            }
            return assignments;
        }

        // The expression between brackets, with its white space folded.
        private string Bracketed()
        {
            this.Expect("(");
            int start = this.position;
            for (int depth = 1; depth > 0; this.position++)
            {
                if (this.position == this.text.Length || "{};".Contains(this.text[this.position]))
                {
                    throw this.Error("')' expected.");
                }
                depth += this.text[this.position] == '(' ? 1 : this.text[this.position] == ')' ? -1 : 0;
            }
            return Normalise(this.text.Substring(start, this.position - start - 1));
        }

        // The text up to the given end, which is not taken.
        private string Until(string end)
        {
            int found = this.text.IndexOf(end, this.position);
            if (found < 0)
            {
                this.position = this.text.Length;
                throw this.Error("'" + end + "' expected.");
            }
            var result = this.text.Substring(this.position, found - this.position);
            this.position = found;
            return result;
        }

        private string Name(string what)
        {
            var word = this.Peek();
            if (!Word.IsMatch(word))
            {
                throw this.Error(char.ToUpper(what[0]) + what.Substring(1) + " expected.");
            }
            this.position += word.Length;
            return word;
        }

        // The next word or symbol, white space and comments skipped.
        private string Peek()
        {
            this.position += Space.Match(this.text, this.position).Length;
            var word = Word.Match(this.text, this.position);
            if (word.Success)
            {
                return word.Value;
            }
            var rest = this.text.Substring(this.position);
            return new[] { "::", "{=" }.FirstOrDefault(rest.StartsWith) ?? rest.Substring(0, Math.Min(1, rest.Length));
        }

        private bool Accept(string symbol)
        {
            if (this.Peek() != symbol)
            {
                return false;
            }
            this.position += symbol.Length;
            return true;
        }

        private void Expect(string symbol)
        {
            if (!this.Accept(symbol))
            {
                throw this.Error("'" + symbol + "' expected.");
            }
        }

        private SyntaxException Error(string message)
        {
            return new SyntaxException(message, this.text.Substring(0, this.position).Count(c => c == '\n') + 1);
        }

        private static string Normalise(string expression)
        {
            return Regex.Replace(expression.Trim(), @"\s+", " ");
        }

        public sealed class SyntaxException : Exception
        {
            public SyntaxException(string message, int line)
                : base(message)
            {
                this.Line = line;
            }

            public int Line { get; }
        }
    }
}
