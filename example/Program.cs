// The host's part, and no more: loads the add-in that the manifest names, starts it, builds a
// small model in the host stand-in and runs one job. The tests use the same host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace Example
{
    /// <summary>
    /// Holds what the add-in gets from the host: the application and document that BuildModel
    /// makes, the default 3D view, and the add-in's command classes keyed by their simple type
    /// name, which Main looks up to create each command.
    /// </summary>
    public class Host
    {
        public UIApplication Application;
        public Document Document;
        public View3D View;
        public Dictionary<string, Type> Commands = new Dictionary<string, Type>();

        // Loads the add-in as the host reads its manifest, builds the model and starts the application.
        public static Host Start()
        {
            var host = new Host();
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Each AddIn entry of the manifest beside the executable names an assembly file,
            // loaded from that folder, and a class, which GetType must find or it throws. Entries
            // typed Command are only recorded; every other entry is treated as the application and
            // builds the model.
            foreach (XElement addIn in XDocument.Load(Path.Combine(folder, "nwexportrevit.addin")).Root.Elements("AddIn"))
            {
                Type type = Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Element("Assembly"))).GetType((string)addIn.Element("FullClassName"), true);
                if ((string)addIn.Attribute("Type") == "Command")
                    host.Commands[type.Name] = type;
                else
                    host.BuildModel(type);
            }
            return host;
        }

        private void BuildModel(Type applicationType)
        {
            // The document and application exist before OnStartup runs, but no element does yet,
            // so the add-in registers its exporter and binds the export command on an empty model.
            // Main later lists that exporter through the same service.
            Document = new Document { Title = "Example", IsWorkshared = true };
            Application = new UIApplication(Document.Application) { ActiveUIDocument = new UIDocument(Document) };
            ((IExternalApplication)Activator.CreateInstance(applicationType)).OnStartup(new UIControlledApplication(Application));
            // The two worksets match the ids that Model gives out: 1 for levels, 2 for everything
            // else.
            Document.GetWorksetTable().Add(new Workset(new WorksetId(1), "Shared Levels and Grids"));
            Document.GetWorksetTable().Add(new Workset(new WorksetId(2), "Architecture"));

            Level level2 = Model(new Level(Document) { Name = "Level 2", Elevation = 12.0 }, BuiltInCategory.OST_Levels, null);
            Level level1 = Model(new Level(Document) { Name = "Level 1", Elevation = 0.0 }, BuiltInCategory.OST_Levels, null);
            var viewType = new ViewFamilyType(Document) { Name = "3D View", ViewFamily = ViewFamily.ThreeDimensional };
            // The view is created inside a started transaction, as the host requires for new
            // elements. It is then made the active view, so the interactive export sees a View3D
            // and exports view scope.
            using (var transaction = new Transaction(Document, "Default 3D view"))
            {
                transaction.Start();
                View = View3D.CreateIsometric(Document, viewType.Id);
                transaction.Commit();
            }
            Application.ActiveUIDocument.ActiveView = View;

            // Four kinds of parameter definition follow. The first is a project parameter whose
            // definition is an element of the document, bound through ParameterBindings. Then come
            // an internal one with a fixed id and a group, a shared one keyed by Guid and typed as
            // a URL, and two hidden computed values with built-in ids.
            var fireRating = new InternalDefinition("Fire Rating", new Element(Document) { Name = "Fire Rating" }.Id, BuiltInParameter.INVALID);
            Document.ParameterBindings.Add(fireRating);
            var mark = new InternalDefinition("Mark", new ElementId(5001), BuiltInParameter.INVALID)
            { GroupTypeId = new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0") };
            var url = new ExternalDefinition("Product Page", new Guid("0b6f0c1e-2a52-4c3e-9d6b-3f1e8c7a5d20")) { DataType = SpecTypeId.String.Url };
            var area = new InternalDefinition("Area", BuiltInParameter.HOST_AREA_COMPUTED) { Visible = false };
            var volume = new InternalDefinition("Volume", BuiltInParameter.HOST_VOLUME_COMPUTED) { Visible = false };

            // Of the structural values AddParams reads, this material has Young modulus, Poisson
            // ratio, unit weight and concrete compression. Shear modulus and expansion coefficient
            // are missing, so AddParams skips those two.
            Material concrete = Model(new Material(Document) { Name = "Concrete" }, BuiltInCategory.OST_Materials, null,
                Value("Structural Class", BuiltInParameter.PHY_MATERIAL_PARAM_CLASS, 2),
                Value("Young Modulus", BuiltInParameter.PHY_MATERIAL_PARAM_YOUNG_MOD1, 30000.0),
                Value("Poisson Ratio", BuiltInParameter.PHY_MATERIAL_PARAM_POISSON_MOD1, 0.2),
                Value("Unit Weight", BuiltInParameter.PHY_MATERIAL_PARAM_UNIT_WEIGHT, 150.0),
                Value("Concrete Compression", BuiltInParameter.PHY_MATERIAL_PARAM_CONCRETE_COMPRESSION, 4.0));

            ElementType wallType = Type("Basic Wall", "Generic - 200mm", BuiltInCategory.OST_Walls);
            // Wall B is made before Wall A and stands on Level 2 with only an area, so the two
            // walls share a type but differ in level and parameters.
            Model(new Element(Document) { Name = "Wall B", TypeId = wallType.Id }, BuiltInCategory.OST_Walls, level2, new Parameter(area, 180.0));
            Element wall = Model(new Element(Document) { Name = "Wall A", TypeId = wallType.Id }, BuiltInCategory.OST_Walls, level1,
                new Parameter(fireRating, "1 hr"), new Parameter(mark, "W1"), new Parameter(url, "https://example.com/walls/generic"),
                new Parameter(area, 240.0), new Parameter(volume, 160.0));
            // Wall A alone gets the material, through its MaterialIds.
            wall.MaterialIds.Add(concrete.Id);
            // The door is hosted in Wall A and reuses the Mark definition, so W1 and D1 are values
            // of one definition on two elements.
            Model(new FamilyInstance(Document) { Name = "Door D1", Host = wall, TypeId = Type("Single-Flush", "0915 x 2134mm", BuiltInCategory.OST_Doors).Id },
                BuiltInCategory.OST_Doors, level1, new Parameter(mark, "D1"));
            // The column's base and top level parameters hold the level ids as values, with
            // offsets of 0 and -1.
            Model(new FamilyInstance(Document) { Name = "Column C1", StructuralType = StructuralType.Column,
                TypeId = Type("W-Wide Flange-Column", "W10x33", BuiltInCategory.OST_StructuralColumns).Id },
                BuiltInCategory.OST_StructuralColumns, level1,
                new Parameter(new InternalDefinition("Base Level", BuiltInParameter.FAMILY_BASE_LEVEL_PARAM), level1.Id),
                new Parameter(new InternalDefinition("Top Level", BuiltInParameter.FAMILY_TOP_LEVEL_PARAM), level2.Id),
                new Parameter(new InternalDefinition("Base Offset", BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM), 0.0),
                new Parameter(new InternalDefinition("Top Offset", BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM), -1.0));
            Stairs stairs = Model(new Stairs(Document) { Name = "Stair S1" }, BuiltInCategory.OST_Stairs, level1);
            // Each stair part is an element of its own, with its own category and level; the stair
            // keeps only their ids, one per list.
            stairs.Runs.Add(Model(new Element(Document) { Name = "Run 1" }, BuiltInCategory.OST_StairsRuns, level1).Id);
            stairs.Landings.Add(Model(new Element(Document) { Name = "Landing 1" }, BuiltInCategory.OST_StairsLandings, level1).Id);
            stairs.Supports.Add(Model(new Element(Document) { Name = "Stringer 1" }, BuiltInCategory.OST_StairsSupports, level1).Id);
            stairs.Railings.Add(Model(new Element(Document) { Name = "Railing 1" }, BuiltInCategory.OST_StairsRailing, level1).Id);
            Model(new Element(Document) { Name = "Mass M1" }, BuiltInCategory.OST_Mass, level1, new Parameter(volume, 5000.0));

            // The site is a second document, referenced only by the link instance. It copies the
            // host's category list first, so the Levels and Walls categories that Category then
            // finds in the host document are the same objects in both. Its elements bypass Model
            // and get no workset. ElementMap keys by id and document, so they stay apart from the
            // host's elements even where ids coincide.
            var site = new Document { Title = "Site" };
            site.Settings.Categories.AddRange(Document.Settings.Categories);
            var siteLevel = new Level(site) { Name = "Site Level", Elevation = -1.0, Category = Category(BuiltInCategory.OST_Levels) };
            new Element(site) { Name = "Retaining Wall", LevelId = siteLevel.Id, Category = Category(BuiltInCategory.OST_Walls) };
            Model(new RevitLinkInstance(Document) { Name = "Site link", LinkDocument = site }, BuiltInCategory.OST_RvtLinks, null);
        }

        /// <summary>
        /// Returns the host document's category for builtIn, creating it on first use so every
        /// element of that category shares one object. The name drops the first four characters of
        /// the enum name, so OST_Walls becomes Walls. Levels are annotation, materials internal and
        /// the rest model categories.
        /// </summary>
        private Category Category(BuiltInCategory builtIn)
        {
            Category category = Document.Settings.Categories.Find(c => c.BuiltInCategory == builtIn);
            if (category == null)
            {
                var type = builtIn == BuiltInCategory.OST_Levels ? CategoryType.Annotation
                    : builtIn == BuiltInCategory.OST_Materials ? CategoryType.Internal : CategoryType.Model;
                Document.Settings.Categories.Add(category = new Category(builtIn.ToString().Substring(4), builtIn, type));
            }
            return category;
        }

        /// <summary>
        /// Fills in an element that is already made: its category, its level (InvalidElementId when
        /// level is null), workset 1 for a Level and 2 for anything else, and its appended
        /// parameters. It returns the same element with its own type, so a caller can keep using
        /// it.
        /// </summary>
        private T Model<T>(T element, BuiltInCategory category, Level level, params Parameter[] parameters) where T : Element
        {
            element.Category = Category(category);
            element.LevelId = level?.Id ?? ElementId.InvalidElementId;
            element.WorksetId = new WorksetId(element is Level ? 1 : 2);
            element.Parameters.AddRange(parameters);
            return element;
        }

        /// <summary>
        /// An element type with a family and a type name, standing on no level and in workset 2.
        /// </summary>
        private ElementType Type(string family, string name, BuiltInCategory category) =>
            Model(new ElementType(Document) { FamilyName = family, Name = name }, category, null);

        private static Parameter Value(string name, BuiltInParameter id, object value) => new Parameter(new InternalDefinition(name, id), value);

        /// <summary>
        /// A new command data object on each read, all pointing at the same application.
        /// </summary>
        public ExternalCommandData CommandData => new ExternalCommandData { Application = Application };

        /// <summary>
        /// Searches only the host document, by exact name, and throws when nothing matches, as
        /// LINQ's First does.
        /// </summary>
        public Element Find(string name) => new FilteredElementCollector(Document).First(e => e.Name == name);
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no argument the job is empty, which no case takes. The add-in still loads and
            // lists its exporters before the usage text is printed and 2 is returned.
            string job = args.Length > 0 ? args[0] : "";
            Host host = Host.Start();
            var service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.NavisworksExporterService);
            // Lists each exporter server registered with the service, including the one the
            // add-in's OnStartup added.
            foreach (Guid id in service.GetRegisteredServerIds())
            {
                IExternalServer server = service.GetServer(id);
                Console.WriteLine("Exporter: " + server.GetName() + " | " + server.GetDescription() + " | " + id + " | " + server.GetVendorId());
            }
            // message and elements are shared by the cases; message stays null until a command
            // writes to it.
            string message = null;
            var elements = new ElementSet();
            switch (job)
            {
                case "command":
                    // The command class is created by reflection and must implement IDisposable
                    // for this cast. Disposing it ends whatever its Execute left running.
                    using (var command = (IDisposable)Activator.CreateInstance(host.Commands["LcRevitExportCommand"]))
                        Console.WriteLine("Result: " + ((IExternalCommand)command).Execute(host.CommandData, ref message, elements) + " " + message);
                    return 0;
                // The when guards mean that a batch job without exactly one file, or a service job
                // without all three arguments, falls through to the usage text.
                case "batch" when args.Length == 2:
                    // BatchExecute is static and invoked by reflection. Its by-reference message
                    // comes back in arguments[1], not in the local message, so that slot is
                    // printed.
                    var arguments = new object[] { host.CommandData, message, elements, args[1] };
                    Console.WriteLine("Result: " + host.Commands["LcRevitExportCommand"].GetMethod("BatchExecute").Invoke(null, arguments) + " " + arguments[1]);
                    // Adds .nwc when the name lacks it, as the exporter does, so batch out prints
                    // out.nwc.
                    Print(args[1].EndsWith(".nwc") ? args[1] : args[1] + ".nwc");
                    return 0;
                case "service" when args.Length == 4:
                    // view and selection pick those scopes; any other word exports the model.
                    var options = new NavisworksExportOptions { ExportScope = args[3] == "view" ? NavisworksExportScope.View
                        : args[3] == "selection" ? NavisworksExportScope.SelectedElements : NavisworksExportScope.Model };
                    // The view and both selected ids are set whatever the scope. GetElementSet
                    // reads the ids only for selection scope and SetConvertedView reads the view
                    // only for view scope, so with selection the element set is just Door D1 and
                    // Column C1.
                    options.ViewId = host.View.Id;
                    options.SetSelectedElementIds(new[] { host.Find("Door D1").Id, host.Find("Column C1").Id });
                    try
                    {
                        // Export goes through the host's exporter service and writes
                        // FOLDER/NAME.nwc, which is then printed. A refusal is printed instead,
                        // and the job still returns 0.
                        host.Document.Export(args[1], args[2], options);
                        Print(Path.Combine(args[1], args[2] + ".nwc"));
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
                    {
                        Console.WriteLine("Export refused: " + e.Message);
                    }
                    return 0;
                case "bound":
                    // Posts the host's own export command, which the add-in bound at startup, so
                    // the add-in's handler runs instead of the host's export.
                    host.Application.PostCommand(RevitCommandId.LookupCommandId("ID_EXPORT_NWC"));
                    Console.WriteLine("Export command posted and done.");
                    return 0;
                case "switchback":
                    // int.Parse throws on a non-numeric second argument; with none, the window is
                    // 30 seconds.
                    int seconds = args.Length > 1 ? int.Parse(args[1]) : 30;
                    using (var command = (IDisposable)Activator.CreateInstance(host.Commands["LcActivateSwitchBack"]))
                    {
                        // Execute starts listening for switch-back requests; the watcher stays
                        // active until the using block disposes the command.
                        Console.WriteLine("Result: " + ((IExternalCommand)command).Execute(host.CommandData, ref message, elements));
                        Console.WriteLine("Listening for " + seconds + " s.");
                        Selection selection = host.Application.ActiveUIDocument.Selection;
                        ICollection<ElementId> shown = selection.GetElementIds();
                        // Polls the selection every 100 ms until the deadline; the sleep is the
                        // loop step, so it runs after a continue too. Writing an element id into
                        // the request file selects that element, and the loop prints the new
                        // selection. SequenceEqual is order-sensitive, so the same ids in another
                        // order print again.
                        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
                        {
                            ICollection<ElementId> selected = selection.GetElementIds();
                            if (selected.SequenceEqual(shown)) continue;
                            shown = selected;
                            foreach (ElementId id in selected)
                                Console.WriteLine("Selected: " + id + " " + host.Document.GetElement(id).Name);
                        }
                    }
                    return 0;
            }
            // Reached for an unknown job or for a guarded case whose argument count did not match.
            Console.WriteLine("usage: example.exe command | batch FILE | service FOLDER NAME model|view|selection | bound | switchback [SECONDS]");
            return 2;
        }

        /// <summary>
        /// Prints a header and the whole written file. A missing file throws, and in the service
        /// job only the host's InvalidOperationException is caught, so this stops the run.
        /// </summary>
        private static void Print(string file)
        {
            Console.WriteLine("--- " + file);
            Console.Write(File.ReadAllText(file));
        }
    }
}
