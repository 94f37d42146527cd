using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace RevitHost
{
    /// <summary>
    /// The start: plays Revit's part for the add-ins and no more. It starts the web API stand-in and every application
    /// named by the .addin manifests beside it, opens a project document built from the input
    /// file (default: sample-project.json), changes conduit diameters in a transaction, idles,
    /// prints what the add-ins did and shuts down.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var input = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample-project.json");
            // The user's application data folder, where add-ins keep their files, exists wherever
            // Revit runs; on a fresh Linux account it may not.
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            // So does the add-ins' own folder, which their installation makes.
            Directory.CreateDirectory(Telvino.Update.SharedResources.UIResources.TelvinoPath);
            // The maker's web API, which the toolbar's activation check asks, is stood in for on this machine.
            using var api = new TelvinoApi.ApiServer(Path.Combine(AppContext.BaseDirectory, "TelvinoApiData"));
            api.Start();
            var host = new Host();

            Console.WriteLine("Add-ins");
            foreach (var manifest in Directory.GetFiles(AppContext.BaseDirectory, "*.addin").OrderBy(f => f))
            {
                foreach (var addIn in XDocument.Load(manifest).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
                {
                    StartAddIn(host, manifest, addIn);
                }
            }
            host.Initialized();
            PrintRibbon(host);

            var project = JObject.Parse(File.ReadAllText(input));
            var document = BuildDocument(host, project);
            host.Open(document);
            Console.WriteLine($"Opened \"{document.Title}\" from {Path.GetFileName(input)}");

            var conduits = new FilteredElementCollector(document).OfClass(typeof(Conduit)).Cast<Conduit>().ToList();
            PrintSharedParameterFile(host);
            PrintBindings(document);
            PrintConduits("Conduits after opening", conduits);

            // A user edit: the diameters change in one transaction; updaters run when it commits.
            using (var transaction = new Transaction(document, "Change diameter"))
            {
                transaction.Start();
                foreach (var change in project["Change"] ?? new JArray())
                {
                    var conduit = conduits[(int)change["Conduit"]];
                    conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).Set((double)change["Diameter"] / 12);
                    Console.WriteLine($"Changed diameter of conduit {conduit.Id} to {(double)change["Diameter"]}\"");
                }
                transaction.Commit();
            }

            Console.WriteLine($"External events run: {host.Idle()}");
            PrintConduits("Conduits after the change", conduits);

            host.ShutDown();
            Console.WriteLine("Shut down");
            return 0;
        }

        /// <summary>Loads the add-in's assembly and starts its application; a failure is reported and the add-in skipped.</summary>
        private static void StartAddIn(Host host, string manifest, XElement addIn)
        {
            var name = (string)addIn.Element("Name");
            var className = (string)addIn.Element("FullClassName");
            try
            {
                // A relative assembly path is relative to the manifest.
                var assemblyPath = Path.Combine(Path.GetDirectoryName(manifest), ((string)addIn.Element("Assembly")).Replace('\\', Path.DirectorySeparatorChar));
                var type = Assembly.LoadFrom(assemblyPath).GetType(className, true);
                var application = (IExternalApplication)Activator.CreateInstance(type);
                var result = host.StartAddIn(application, new Guid((string)addIn.Element("ClientId")));
                Console.WriteLine($"  {name} ({className}): {result}");
            }
            catch (Exception exception)
            {
                Console.WriteLine($"  {name} ({className}): not loaded, {exception.Message}");
            }
        }

        /// <summary>
        /// The project document the input describes: conduit types (with the extensible storage
        /// entities they carry, by schema GUID and field) and conduits (diameters in inches, ends in feet).
        /// </summary>
        private static Document BuildDocument(Host host, JObject project)
        {
            var document = new Document(host.Application, (string)project["Title"]);
            var level = new Level(document, "Level 1", 0);
            var types = new Dictionary<string, ConduitType>();

            using (var transaction = new Transaction(document, "Load"))
            {
                transaction.Start();
                foreach (var item in project["ConduitTypes"])
                {
                    var type = new ConduitType(document, (string)item["Name"]);
                    types[type.Name] = type;

                    if (item["Entity"] is JObject stored)
                    {
                        var schema = Schema.Lookup(new Guid((string)stored["Schema"]));
                        if (schema is null)
                        {
                            Console.WriteLine($"  Type {type.Name}: no schema {stored["Schema"]} in this session, its entity is not loaded");
                            continue;
                        }

                        var entity = new Entity(schema);
                        foreach (var field in stored.Properties().Where(p => p.Name != "Schema"))
                        {
                            entity.Set(field.Name, field.Value.Type == JTokenType.String ? (string)field.Value : field.Value.ToString(Formatting.None));
                        }
                        type.SetEntity(entity);
                    }
                }
                transaction.Commit();
            }

            foreach (var item in project["Conduits"])
            {
                new Conduit(document, types[(string)item["Type"]].Id, Point(item["Start"]), Point(item["End"]), level.Id, (double)item["Diameter"] / 12);
            }

            return document;
        }

        private static XYZ Point(JToken point) => new((double)point[0], (double)point[1], (double)point[2]);

        /// <summary>What the add-ins' starts put on the ribbon and among the dockable panes.</summary>
        private static void PrintRibbon(Host host)
        {
            Console.WriteLine($"Ribbon tabs: {string.Join(", ", host.RibbonTabs)}");
            foreach (var panel in host.RibbonPanels)
            {
                Console.WriteLine($"  Panel {panel.Name}: {string.Join(", ", panel.GetItems().Select(i => i.ItemText))}");
            }
            Console.WriteLine($"Dockable panes: {string.Join(", ", host.DockablePanes.Select(p => p.GetTitle()))}");
        }

        private static void PrintSharedParameterFile(Host host)
        {
            var file = host.Application.OpenSharedParameterFile();
            Console.WriteLine($"Shared parameter file: {host.Application.SharedParametersFilename}");
            foreach (var group in file?.Groups ?? Enumerable.Empty<DefinitionGroup>())
            {
                foreach (ExternalDefinition definition in group.Definitions)
                {
                    Console.WriteLine($"  {group.Name} / {definition.Name} {definition.GUID} visible={definition.Visible} userModifiable={definition.UserModifiable} hideWhenNoValue={definition.HideWhenNoValue}");
                }
            }
        }

        private static void PrintBindings(Document document)
        {
            Console.WriteLine("Bindings");
            var iterator = document.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                var definition = (InternalDefinition)iterator.Key;
                var binding = (ElementBinding)iterator.Current;
                var element = document.GetElement(definition.Id) as SharedParameterElement;
                Console.WriteLine($"  {definition.Name} {element?.GuidValue}: {(binding is InstanceBinding ? "instance" : "type")} binding to {string.Join(", ", binding.Categories.Cast<Category>().Select(c => c.Name))}, hidden when empty={element?.ShouldHideWhenNoValue()}");
            }
        }

        private static void PrintConduits(string title, IEnumerable<Conduit> conduits)
        {
            Console.WriteLine(title);
            foreach (var conduit in conduits)
            {
                var values = conduit.Parameters.Cast<Parameter>().Where(p => p.IsShared).Select(p => $"{p.Definition.Name} = {(p.HasValue ? p.AsString() : "(no value)")}");
                Console.WriteLine($"  {conduit.Id} {conduit.Name} {conduit.Diameter * 12}\": {string.Join(", ", values)}");
            }
        }
    }
}
