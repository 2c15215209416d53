// Stand-in for the Modest Toolset's Modest.GuardedCommands.dll: reads a subset of guarded commands into automata.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Modest.Automata;
using Modest.Modularity;

namespace Modest.GuardedCommands
{
    [Guid("8C2F0B4E-3A61-4E0C-9B7D-5D1E2A6F4C10")]
    public sealed class GuardedCommandsToolchain : IInputToolchain
    {
        private static readonly Regex Command = new Regex(@"^\[(\w*)\](.*?)->(.*);$");

        public string Name
        {
            get
            {
                return "prism";
            }
        }

        public string[] FileExtensions
        {
            get
            {
                return new[] { ".prism", ".nm", ".pm" };
            }
        }

        public IParameterObject GetDefaultInputParameters()
        {
            return null;
        }

        public IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState state, IOutputHandler errors)
        {
            state.Status = "Reading guarded commands...";
            var network = new Network();
            var names = fileNames.ToArray();
            for (int i = 0; i < streams.Length; i++)
            {
                var lines = new StreamReader(streams[i]).ReadToEnd().Split('\n');
                Automaton module = null;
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
                    else if (module == null || line.Length == 0 || Regex.IsMatch(line, @"^\w+\s*:"))
                    {
                        continue;
                    }
                    else if (!command.Success)
                    {
                        errors.Error(names[i] + "(" + (n + 1) + "): '[action] guard -> updates;' expected.");
                        return null;
                    }
                    else
                    {
                        var edge = new Edge { Action = command.Groups[1].Value == string.Empty ? "tau" : command.Groups[1].Value, Guard = command.Groups[2].Value.Trim() };
                        foreach (var update in Expressions.Split(command.Groups[3].Value, '+'))
                        {
                            int colon = Expressions.Split(update, ':').First().Length;
                            double probability = 1;
                            if (colon < update.Length && !double.TryParse(update.Substring(0, colon), NumberStyles.Float, CultureInfo.InvariantCulture, out probability))
                            {
                                errors.Error(names[i] + "(" + (n + 1) + "): Probability expected.");
                                return null;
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
            return network;
        }
    }
}
