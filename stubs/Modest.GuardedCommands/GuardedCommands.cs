// Stand-in for the Modest Toolset's Modest.GuardedCommands.dll: reads a subset of guarded commands into automata.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Modest.Automata;

namespace Modest.GuardedCommands
{
    [Guid("8C2F0B4E-3A61-4E0C-9B7D-5D1E2A6F4C10")]
    public sealed class GuardedCommandsToolchain : InputToolchain
    {
        private static readonly Regex Command = new Regex(@"^\[(\w*)\](.*?)->(.*);$");

        public GuardedCommandsToolchain()
            : base("prism", ".prism", ".nm", ".pm")
        {
        }

        protected override void Read(string text, Network network)
        {
            var lines = text.Split('\n');
            Automaton module = null;
            // Each command must fit on one line here, though PRISM lets a command span lines.
            for (int n = 0; n < lines.Length; n++)
            {
                var line = lines[n].Split("//")[0].Trim();
                var command = Command.Match(line);
                if (line.StartsWith("module "))
                {
                    module = new Automaton { Name = line.Substring(7).Trim() };
                    module.Initial = new Location { Label = module.Name };
                    module.Locations.Add(module.Initial);
                    network.Automata.Add(module);
                }
                else if (line == "endmodule")
                {
                    module = null;
                }
                else if (module != null && line.Length > 0 && !Regex.IsMatch(line, @"^\w+\s*:"))
                {
                    if (!command.Success)
                    {
                        throw new ModelException("'[action] guard -> updates;' expected.", n + 1);
                    }
                    var edge = new Edge { Action = command.Groups[1].Value == string.Empty ? "tau" : command.Groups[1].Value, Guard = command.Groups[2].Value.Trim() };
                    foreach (var update in Expressions.Split(command.Groups[3].Value, '+'))
                    {
                        int colon = Expressions.Split(update, ':').First().Length;
                        double probability = 1;
                        if (colon < update.Length && !double.TryParse(update.Substring(0, colon), NumberStyles.Float, CultureInfo.InvariantCulture, out probability))
                        {
                            throw new ModelException("Probability expected.", n + 1);
                        }
                        var assignments = from part in Expressions.Split(colon < update.Length ? update.Substring(colon + 1) : update, '&')
                                          let assignment = part.Trim().Trim('(', ')').Split("'=", 2)
                                          where assignment.Length == 2
                                          select (assignment[0].Trim(), assignment[1].Trim());
                        edge.Branches.Add(new Branch { Probability = probability, Assignments = assignments.ToList(), Target = module.Initial });
                    }
                    module.Initial.Edges.Add(edge);
                }
            }
        }
    }
}
