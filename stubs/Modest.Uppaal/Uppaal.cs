// Stand-in for the Modest Toolset's Modest.Uppaal.dll: reads a subset of Uppaal XML into automata.
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using Modest.Automata;

namespace Modest.Uppaal
{
    [Guid("5E7A9D21-64B3-4F8A-A0C5-2B9E1F3D7A48")]
    public sealed class UppaalToolchain : InputToolchain
    {
        public UppaalToolchain()
            : base("uppaal", ".xml")
        {
        }

        protected override void Read(string text, Network network)
        {
            XDocument document;
            try
            {
                document = XDocument.Parse(text, LoadOptions.SetLineInfo);
            }
            catch (XmlException x)
            {
                throw new ModelException(x.Message, x.LineNumber);
            }
            foreach (var template in document.Root.Elements("template"))
            {
                var automaton = new Automaton { Name = (string)template.Element("name") };
                var locations = new Dictionary<string, Location>();
                foreach (var element in template.Elements("location"))
                {
                    locations[(string)element.Attribute("id")] = new Location { Label = (string)element.Element("name") ?? (string)element.Attribute("id"), Invariant = Label(element, "invariant") };
                }
                automaton.Locations.AddRange(locations.Values);
                Func<XElement, Location> find = reference => locations.TryGetValue((string)reference?.Attribute("ref") ?? string.Empty, out var found) ? found
                    : throw new ModelException("Unknown location \"" + (string)reference?.Attribute("ref") + "\".", ((IXmlLineInfo)(reference ?? template)).LineNumber);
                automaton.Initial = find(template.Element("init"));
                foreach (var transition in template.Elements("transition"))
                {
                    // Dropping ! and ? gives the sender and the receivers one action name, whereas
                    // Uppaal pairs one sender with one receiver.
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

        private static string Label(XElement element, string kind) => element.Elements("label").Where(label => (string)label.Attribute("kind") == kind).Select(label => label.Value.Trim()).FirstOrDefault();
    }
}
