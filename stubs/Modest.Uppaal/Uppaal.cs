// Stand-in for the Modest Toolset's Modest.Uppaal.dll: reads a subset of Uppaal XML into automata.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using Modest.Automata;
using Modest.Modularity;

namespace Modest.Uppaal
{
    [Guid("5E7A9D21-64B3-4F8A-A0C5-2B9E1F3D7A48")]
    public sealed class UppaalToolchain : IInputToolchain
    {
        public string Name
        {
            get
            {
                return "uppaal";
            }
        }

        public string[] FileExtensions
        {
            get
            {
                return new[] { ".xml" };
            }
        }

        public IParameterObject GetDefaultInputParameters()
        {
            return null;
        }

        public IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState state, IOutputHandler errors)
        {
            state.Status = "Reading Uppaal model...";
            var network = new Network();
            var names = fileNames.ToArray();
            for (int i = 0; i < streams.Length; i++)
            {
                try
                {
                    foreach (var template in XDocument.Load(streams[i], LoadOptions.SetLineInfo).Root.Elements("template"))
                    {
                        var automaton = new Automaton { Name = (string)template.Element("name") };
                        var locations = new Dictionary<string, Location>();
                        foreach (var element in template.Elements("location"))
                        {
                            var location = new Location { Label = (string)element.Element("name") ?? (string)element.Attribute("id"), Invariant = Label(element, "invariant") };
                            locations[(string)element.Attribute("id")] = location;
                            automaton.Locations.Add(location);
                        }
                        Func<XElement, Location> find = reference => locations.TryGetValue((string)reference?.Attribute("ref") ?? string.Empty, out var found) ? found
                            : throw new XmlException("Unknown location \"" + (string)reference?.Attribute("ref") + "\".", null, ((IXmlLineInfo)(reference ?? template)).LineNumber, ((IXmlLineInfo)(reference ?? template)).LinePosition);
                        automaton.Initial = find(template.Element("init"));
                        foreach (var transition in template.Elements("transition"))
                        {
                            var edge = new Edge { Action = Label(transition, "synchronisation")?.TrimEnd('!', '?') ?? "tau", Guard = Label(transition, "guard") };
                            var assignments = from part in Expressions.Split(Label(transition, "assignment") ?? string.Empty, ',')
                                              let assignment = part.Replace(":=", "=").Split('=', 2)
                                              where assignment.Length == 2
                                              select (assignment[0].Trim(), assignment[1].Trim());
                            edge.Branches.Add(new Branch { Assignments = assignments.ToList(), Target = find(transition.Element("target")) });
                            find(transition.Element("source")).Edges.Add(edge);
                        }
                        network.Automata.Add(automaton);
                    }
                }
                catch (XmlException x)
                {
                    errors.Error(names[i] + "(" + x.LineNumber + "): " + x.Message);
                    return null;
                }
            }
            return network;
        }

        private static string Label(XElement element, string kind)
        {
            return element.Elements("label").Where(label => (string)label.Attribute("kind") == kind).Select(label => label.Value.Trim()).FirstOrDefault();
        }
    }
}
