// Stand-in for the Modest Toolset's Modest.Language.dll: reads a subset of Modest into automata.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Modest.Automata;

namespace Modest.Language
{
    [Guid("BC4B1A96-D777-4482-888B-390E7A456446")]
    public sealed class ModestToolchain : InputToolchain
    {
        public ModestToolchain()
            : base("modest", ".modest")
        {
        }

        // The locations are the behaviours still to do, found from the initial one.
        protected override void Read(string text, Network network)
        {
            network.Automata.AddRange(new Parser(text).ParseModel().Select(initial => Automaton.Explore(initial.ToString(), initial, behaviour => behaviour?.ToString() ?? "stop", behaviour => behaviour?.Invariant(), behaviour => behaviour?.Moves() ?? new (Edge, Behaviour[])[0], CancellationToken.None)));
        }
    }

    internal sealed class Behaviour
    {
        // One of ";", "alt", "do", "invariant", "when", "urgent", "rate", "call", "stop" and "action".
        public string Kind;

        // The expression, the process or the action.
        public string Text;

        public Behaviour[] Parts;

        // For an action: palt or not, and each branch with the behaviour after it, null when finished.
        public bool Palt;

        public List<(double Weight, List<(string Variable, string Expression)> Assignments, Behaviour Next)> Branches;

        public static Behaviour Sequence(Behaviour first, Behaviour second) => first == null ? second : new Behaviour { Kind = ";", Parts = new[] { first, second } };

        public string Invariant()
        {
            switch (this.Kind)
            {
                case "alt":
                case "do":
                    return Expressions.Join(" && ", this.Parts.Select(part => part.Invariant()));
                case "action":
                case "stop":
                    return null;
                default:
                    return Expressions.Join(" && ", new[] { this.Kind == "invariant" ? this.Text : null, this.Parts[0].Invariant() });
            }
        }

        // The edges this behaviour can take, each with the behaviour that every branch goes on as.
        public IEnumerable<(Edge Edge, Behaviour[] Rests)> Moves()
        {
            switch (this.Kind)
            {
                case "action":
                    var edge = new Edge { Action = this.Text };
                    edge.Branches.AddRange(this.Branches.Select(b => new Branch { Probability = b.Weight / this.Branches.Sum(c => c.Weight), Assignments = b.Assignments.ToList() }));
                    return new[] { (edge, this.Branches.Select(b => b.Next).ToArray()) };
                case "stop":
                    return new (Edge, Behaviour[])[0];
                case "alt":
                    return this.Parts.SelectMany(part => part.Moves());
                // Break is read as an ordinary action here, so a do loop never ends, while
                // Modest's break leaves the loop.
                case "do":
                    return this.Parts.SelectMany(part => part.Moves()).Select(move => (move.Edge, move.Rests.Select(rest => Sequence(rest, this)).ToArray()));
                case ";":
                    return this.Parts[0].Moves().Select(move => (move.Edge, move.Rests.Select(rest => Sequence(rest, this.Parts[1])).ToArray()));
                default:
                    return this.Parts[0].Moves().Select(move =>
                    {
                        move.Edge.Guard = this.Kind == "when" ? Expressions.Join(" && ", new[] { this.Text, move.Edge.Guard }) : move.Edge.Guard;
                        move.Edge.Deadline = this.Kind == "urgent" ? Expressions.Join(" && ", new[] { this.Text, move.Edge.Deadline }) : move.Edge.Deadline;
                        move.Edge.Rate = this.Kind == "rate" ? Expressions.Join(" && ", new[] { this.Text, move.Edge.Rate }) : move.Edge.Rate;
                        return move;
                    });
            }
        }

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
                    var branches = this.Branches.Select(b => ":" + b.Weight.ToString(CultureInfo.InvariantCulture) + ":" + Write(b.Assignments) + (b.Next == null ? string.Empty : " " + b.Next) + " ");
                    return this.Text + (this.Palt ? " palt { " + string.Concat(branches) + "}" : Write(this.Branches[0].Assignments));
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
        private static readonly Regex Word = new Regex(@"\G(?:[\w.]+|::|{=|.?)");
        private readonly string text;
        private readonly Dictionary<string, Behaviour> processes = new();
        private readonly List<(Behaviour Call, int Position)> calls = new();
        private int position;

        public Parser(string text) => this.text = text;

        public Behaviour[] ParseModel()
        {
            while (true)
            {
                // Declarations are skipped up to their semicolon, so variables and their initial
                // values are dropped here, while Modest keeps them as model state.
                if (new[] { "action", "int", "bool", "real", "clock" }.Any(this.Accept))
                {
                    this.Until(";");
                }
                else if (this.Accept("process"))
                {
                    string name = this.Name("Process name");
                    // Process parameters are not read here, though Modest processes may take
                    // parameters.
                    this.Expect("(", ")", "{");
                    this.processes[name] = this.Sequence();
                    this.Expect("}");
                }
                else
                {
                    break;
                }
            }
            var result = this.Accept("par") ? this.Branches() : new[] { this.Sequence() };
            if (this.Peek() != string.Empty)
            {
                throw this.Error("End of model expected.");
            }
            foreach (var (call, start) in this.calls)
            {
                this.position = start;
                call.Parts = new[] { this.processes.GetValueOrDefault(call.Text) ?? throw this.Error("Unknown process \"" + call.Text + "\".") };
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
            string keyword = this.Peek();
            if (keyword == "alt" || keyword == "do")
            {
                this.Accept(keyword);
                return new Behaviour { Kind = keyword, Parts = this.Branches() };
            }
            if (keyword == "invariant" || keyword == "when" || keyword == "urgent" || keyword == "rate")
            {
                this.Accept(keyword);
                return new Behaviour { Kind = keyword, Text = this.Bracketed(), Parts = new[] { this.Unary() } };
            }
            if (this.Accept("stop"))
            {
                return new Behaviour { Kind = "stop" };
            }
            var name = this.Name("Behaviour");
            int start = this.position;
            var behaviour = new Behaviour { Kind = "action", Text = name, Branches = new() { (1, this.Assignments(), null) } };
            if (this.Accept("("))
            {
                this.Expect(")");
                behaviour = new Behaviour { Kind = "call", Text = name };
                this.calls.Add((behaviour, start));
            }
            else if (this.Accept("palt"))
            {
                this.Expect("{");
                behaviour.Palt = true;
                behaviour.Branches.Clear();
                while (this.Accept(":"))
                {
                    // A weight must be a number literal here, whereas Modest accepts an
                    // expression.
                    if (!double.TryParse(this.Name("Weight"), NumberStyles.Float, CultureInfo.InvariantCulture, out var weight))
                    {
                        throw this.Error("Weight expected.");
                    }
                    this.Expect(":");
                    var assignments = this.Assignments();
                    behaviour.Branches.Add((weight, assignments, this.Peek() == ":" || this.Peek() == "}" ? null : this.Sequence()));
                }
                this.Expect("}");
            }
            return behaviour;
        }

        private Behaviour[] Branches()
        {
            this.Expect("{");
            var branches = new List<Behaviour>();
            while (this.Accept("::"))
            {
                branches.Add(this.Sequence());
            }
            this.Expect("}");
            return branches.ToArray();
        }

        private List<(string Variable, string Expression)> Assignments()
        {
            var assignments = new List<(string Variable, string Expression)>();
            if (this.Accept("{="))
            {
                foreach (var assignment in Expressions.Split(this.Until("=}"), ','))
                {
                    int equals = assignment.IndexOf('=');
                    if (equals < 0)
                    {
                        throw this.Error("'=' expected in \"" + assignment.Trim() + "\".");
                    }
                    assignments.Add((assignment.Substring(0, equals).Trim(), Normalise(assignment.Substring(equals + 1))));
                }
            }
            return assignments;
        }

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

        private string Until(string end)
        {
            int found = this.text.IndexOf(end, this.position);
            if (found < 0)
            {
                this.position = this.text.Length;
                throw this.Error("'" + end + "' expected.");
            }
            var result = this.text.Substring(this.position, found - this.position);
            this.position = found + end.Length;
            return result;
        }

        private string Name(string what)
        {
            var word = this.Peek();
            if (!Regex.IsMatch(word, @"^[\w.]+$"))
            {
                throw this.Error(what + " expected.");
            }
            this.position += word.Length;
            return word;
        }

        private string Peek()
        {
            this.position += Space.Match(this.text, this.position).Length;
            return Word.Match(this.text, this.position).Value;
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

        private void Expect(params string[] symbols)
        {
            foreach (var symbol in symbols.Where(symbol => !this.Accept(symbol)))
            {
                throw this.Error("'" + symbol + "' expected.");
            }
        }

        private ModelException Error(string message) => new ModelException(message, this.text.Substring(0, this.position).Count(c => c == '\n') + 1);

        private static string Normalise(string expression) => Regex.Replace(expression.Trim(), @"\s+", " ");
    }
}
