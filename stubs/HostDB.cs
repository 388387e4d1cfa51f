// Stand-in for the host CAD application's database API (Autodesk.Revit.DB and its sub-namespaces),
// which cannot be had here. It keeps a plain in-memory model and does on it what the host does,
// with only the members that the add-in calls; constructors and setters that only the host uses
// are public so that the example and the tests can build a model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application { }
}

namespace Autodesk.Revit.Exceptions
{
    public class InvalidOperationException : Exception
    {
        public InvalidOperationException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExternalService;

    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);
        public ElementId(long id) { Value = id; }
        public long Value { get; }
        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => Equals(a, b);
        public static bool operator !=(ElementId a, ElementId b) => !Equals(a, b);
    }

    public enum BuiltInCategory
    {
        INVALID = -1, OST_Walls = -2000011, OST_Doors = -2000023, OST_Levels = -2000240, OST_Stairs = -2000120,
        OST_StairsRuns = -2000123, OST_StairsLandings = -2000124, OST_StairsSupports = -2000125,
        OST_StairsRailing = -2000126, OST_StructuralColumns = -2001330, OST_Mass = -2003400,
        OST_Materials = -2000700, OST_RvtLinks = -2001352
    }

    public enum BuiltInParameter
    {
        INVALID = -1, HOST_AREA_COMPUTED = -1012805, HOST_VOLUME_COMPUTED = -1012806,
        FAMILY_BASE_LEVEL_PARAM = -1001359, FAMILY_TOP_LEVEL_PARAM = -1001358,
        FAMILY_BASE_LEVEL_OFFSET_PARAM = -1001360, FAMILY_TOP_LEVEL_OFFSET_PARAM = -1001361,
        PHY_MATERIAL_PARAM_CLASS = -1150464, PHY_MATERIAL_PARAM_YOUNG_MOD1 = -1150401,
        PHY_MATERIAL_PARAM_POISSON_MOD1 = -1150404, PHY_MATERIAL_PARAM_SHEAR_MOD1 = -1150407,
        PHY_MATERIAL_PARAM_EXP_COEFF1 = -1150410, PHY_MATERIAL_PARAM_UNIT_WEIGHT = -1150413,
        PHY_MATERIAL_PARAM_MINIMUM_YIELD_STRESS = -1150420, PHY_MATERIAL_PARAM_MINIMUM_TENSILE_STRENGTH = -1150421,
        PHY_MATERIAL_PARAM_CONCRETE_COMPRESSION = -1150430, PHY_MATERIAL_PARAM_BENDING = -1150440,
        PHY_MATERIAL_PARAM_SPECIES = -1150441
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal }
    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum ViewFamily { FloorPlan, ThreeDimensional }
    public enum ViewDetailLevel { Coarse, Medium, Fine }
    public enum DisplayStyle { Wireframe, HLR, Shading, ShadingWithEdges }
    public enum PartsVisibility { ShowPartsOnly, ShowOriginalOnly, ShowPartsAndOriginal }
    public enum NavisworksExportScope { Model, View, SelectedElements }

    public class Category
    {
        public Category(string name, BuiltInCategory builtInCategory, CategoryType categoryType)
        {
            Name = name;
            BuiltInCategory = builtInCategory;
            CategoryType = categoryType;
            Id = new ElementId((long)builtInCategory);
        }
        public string Name { get; }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
    }

    public class Categories : List<Category> { }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => Equals(a, b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !Equals(a, b);
    }

    public static class SpecTypeId
    {
        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:string.text-1.0.0");
            public static ForgeTypeId Url { get; } = new ForgeTypeId("autodesk.spec:string.url-1.0.0");
        }
    }

    public abstract class Definition
    {
        protected Definition(string name) { Name = name; }
        public string Name { get; }
        // Set by the host: hidden definitions are left out of GetOrderedParameters.
        public bool Visible { get; set; } = true;
        public ForgeTypeId DataType { get; set; } = SpecTypeId.String.Text;
        public ForgeTypeId GroupTypeId { get; set; }
        public ForgeTypeId GetDataType() => DataType;
        public ForgeTypeId GetGroupTypeId() => GroupTypeId;
    }

    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name, ElementId id, BuiltInParameter builtInParameter) : base(name)
        {
            Id = id;
            BuiltInParameter = builtInParameter;
        }
        public InternalDefinition(string name, BuiltInParameter builtInParameter)
            : this(name, new ElementId((long)builtInParameter), builtInParameter) { }
        public ElementId Id { get; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    public class ExternalDefinition : Definition
    {
        public ExternalDefinition(string name, Guid guid) : base(name) { GUID = guid; }
        public Guid GUID { get; }
    }

    public class Parameter
    {
        private readonly object m_value;

        public Parameter(Definition definition, object value)
        {
            Definition = definition;
            m_value = value;
            StorageType = value is double ? StorageType.Double : value is int ? StorageType.Integer
                : value is ElementId ? StorageType.ElementId : StorageType.String;
        }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool HasValue => m_value != null;
        public double AsDouble() => m_value is double d ? d : 0.0;
        public int AsInteger() => m_value is int i ? i : 0;
        public string AsString() => m_value as string;
        public ElementId AsElementId() => m_value as ElementId ?? ElementId.InvalidElementId;
    }

    // The project parameters of a document, as definitions in the order they were bound.
    public class BindingMap : List<Definition>
    {
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(GetEnumerator());
    }

    public class DefinitionBindingMapIterator
    {
        private IEnumerator<Definition> m_keys;
        internal DefinitionBindingMapIterator(IEnumerator<Definition> keys) { m_keys = keys; }
        public bool MoveNext() => m_keys.MoveNext();
        public Definition Key => m_keys.Current;
    }

    public class WorksetId
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) => obj is WorksetId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
    }

    public class Workset
    {
        public Workset(WorksetId id, string name) { Id = id; Name = name; }
        public WorksetId Id { get; }
        public string Name { get; }
    }

    public class WorksetTable : List<Workset>
    {
        public Workset GetWorkset(WorksetId id) => Find(w => w.Id.Equals(id));
    }

    public class Document
    {
        private readonly List<Element> m_elements = new List<Element>();
        private readonly WorksetTable m_worksets = new WorksetTable();
        private long m_next_id = 100;
        private int m_open_transactions;

        public string Title { get; set; }
        public bool IsWorkshared { get; set; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; set; } = new Autodesk.Revit.ApplicationServices.Application();
        public Settings Settings { get; } = new Settings();
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public WorksetTable GetWorksetTable() => m_worksets;

        public Element GetElement(ElementId id) => m_elements.Find(e => e.Id == id);

        /// <summary>
        /// Only the given element is removed and its id alone is returned, whereas the host also
        /// deletes the elements that depend on it and returns their ids as well.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            CheckModifiable();
            Element element = GetElement(id) ?? throw new ArgumentException("No element " + id + " in the document.");
            m_elements.Remove(element);
            return new List<ElementId> { id };
        }

        // Asks the exporter server registered with the host's export service to validate the
        // options, then to export.
        public void Export(string folder, string name, NavisworksExportOptions options)
        {
            var service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.NavisworksExporterService);
            var server = service.GetRegisteredServerIds().Select(service.GetServer).OfType<INavisworksExporter>().FirstOrDefault()
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No exporter is registered.");
            string message = null;
            if (!server.ValidateExportOptions(this, folder, name, options, ref message))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(message ?? "The export options are not valid.");
            server.Export(this, folder, name, options);
        }

        internal IEnumerable<Element> Elements => m_elements;

        internal void Add(Element element)
        {
            element.Id = new ElementId(m_next_id++);
            m_elements.Add(element);
        }

        internal void CheckModifiable()
        {
            if (m_open_transactions == 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is modified outside a transaction.");
        }

        internal void OpenTransaction(int change) { m_open_transactions += change; }
    }

    public class Transaction : IDisposable
    {
        private readonly Document m_document;
        private bool m_started;

        /// <summary>
        /// The name is ignored here, while the host shows it as the label of the change in its undo
        /// list.
        /// </summary>
        public Transaction(Document document, string name) { m_document = document; }

        /// <summary>
        /// Start returns nothing here and may be called again to count a second open transaction,
        /// whereas the host's Start returns a TransactionStatus and does not let one transaction
        /// start twice.
        /// </summary>
        public void Start()
        {
            m_document.OpenTransaction(1);
            m_started = true;
        }

        public void Commit()
        {
            if (!m_started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction was not started.");
            m_document.OpenTransaction(-1);
            m_started = false;
        }

        // The stand-in keeps no undo record: a transaction left open is closed as it stands.
        public void Dispose()
        {
            // Disposing a started transaction keeps its changes here, whereas the host rolls such
            // a transaction back.
            if (m_started)
                Commit();
        }
    }

    public class Element
    {
        public Element(Document document)
        {
            Document = document;
            document.Add(this);
        }
        public ElementId Id { get; internal set; }
        public Document Document { get; }
        public string Name { get; set; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public WorksetId WorksetId { get; set; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public List<Parameter> Parameters { get; } = new List<Parameter>();
        public List<ElementId> MaterialIds { get; } = new List<ElementId>();

        public ElementId GetTypeId() => TypeId;
        public IList<Parameter> GetOrderedParameters() => Parameters.Where(p => p.Definition.Visible).ToList();
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            Parameters.Find(p => (p.Definition as InternalDefinition)?.BuiltInParameter == parameterId);
        /// <summary>
        /// The flag is ignored and every listed id comes back, whereas the host returns only paint
        /// materials when it is true and only the others when it is false.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => MaterialIds;
    }

    public class ElementType : Element
    {
        public ElementType(Document document) : base(document) { }
        public string FamilyName { get; set; }

        public ElementType Duplicate(string name)
        {
            Document.CheckModifiable();
            // MemberwiseClone shares the Parameters and MaterialIds lists with the original, so a
            // change to either element's lists shows in both, unlike a host duplicate, which has
            // its own parameters. No check is made that the name is free, while the host throws
            // when the name is already in use.
            var copy = (ElementType)MemberwiseClone();
            copy.Name = name;
            Document.Add(copy);
            return copy;
        }
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document document) : base(document) { }
        public ViewFamily ViewFamily { get; set; }
        public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;
    }

    public class View : Element
    {
        private readonly HashSet<ElementId> m_hidden = new HashSet<ElementId>();

        public View(Document document) : base(document) { }
        /// <summary>
        /// Every category can be hidden here, while the host answers false for categories that a
        /// view cannot hide.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => true;
        public bool GetCategoryHidden(ElementId categoryId) => m_hidden.Contains(categoryId);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            Document.CheckModifiable();
            if (hide) m_hidden.Add(categoryId); else m_hidden.Remove(categoryId);
        }
    }

    public class View3D : View
    {
        private View3D(Document document) : base(document) { }
        public ViewDetailLevel DetailLevel { get; set; }
        public DisplayStyle DisplayStyle { get; set; }
        public PartsVisibility PartsVisibility { get; set; }

        // A new 3D view starts with the mass category hidden, as the host does.
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.CheckModifiable();
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new ArgumentException("Not a 3D view family type.");
            var view = new View3D(document) { Name = "{3D}", TypeId = viewFamilyTypeId };
            view.SetCategoryHidden(new ElementId((long)BuiltInCategory.OST_Mass), true);
            return view;
        }
    }

    public class Level : Element
    {
        public Level(Document document) : base(document) { }
        public double Elevation { get; set; }
    }

    public class Material : Element
    {
        public Material(Document document) : base(document) { }
    }

    public class FamilyInstance : Element
    {
        public FamilyInstance(Document document) : base(document) { }
        public Element Host { get; set; }
        public Autodesk.Revit.DB.Structure.StructuralType StructuralType { get; set; }
    }

    public class RevitLinkInstance : Element
    {
        public RevitLinkInstance(Document document) : base(document) { }
        public Document LinkDocument { get; set; }
        public Document GetLinkDocument() => LinkDocument;
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> m_elements = new List<Element>();
        public bool Insert(Element element)
        {
            if (m_elements.Contains(element)) return false;
            m_elements.Add(element);
            return true;
        }
        public IEnumerator GetEnumerator() => m_elements.GetEnumerator();
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> m_elements;

        public FilteredElementCollector(Document document) { m_elements = document.Elements; }

        // A view's collector leaves out the elements of categories hidden in that view.
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View ?? throw new ArgumentException("No view " + viewId + " in the document.");
            // Only category hiding is applied here, whereas the host's view collector keeps just
            // the elements visible in that view, so elements hidden one by one or outside the
            // view's extent are left out as well.
            m_elements = document.Elements.Where(e => e.Category == null || !view.GetCategoryHidden(e.Category.Id));
        }

        public FilteredElementCollector OfClass(Type type)
        {
            m_elements = m_elements.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            m_elements = m_elements.Where(e => !(e is ElementType));
            return this;
        }

        // A snapshot, so that the caller may change the document while it walks the result.
        public IEnumerator<Element> GetEnumerator() => m_elements.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NavisworksExportOptions
    {
        private ICollection<ElementId> m_selected = new List<ElementId>();
        public NavisworksExportScope ExportScope { get; set; }
        public ElementId ViewId { get; set; }
        public ICollection<ElementId> GetSelectedElementIds() => m_selected;
        public void SetSelectedElementIds(ICollection<ElementId> elementIds) { m_selected = elementIds; }
    }

    public interface INavisworksExporter : IExternalServer
    {
        void Export(Document document, string folder, string name, NavisworksExportOptions options);
        bool ValidateExportOptions(Document document, string folder, string name, NavisworksExportOptions options, ref string exceptionMessage);
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element
    {
        public Stairs(Document document) : base(document) { }
        public List<ElementId> Runs { get; } = new List<ElementId>();
        public List<ElementId> Landings { get; } = new List<ElementId>();
        public List<ElementId> Supports { get; } = new List<ElementId>();
        public List<ElementId> Railings { get; } = new List<ElementId>();
        public ICollection<ElementId> GetStairsRuns() => Runs;
        public ICollection<ElementId> GetStairsLandings() => Landings;
        public ICollection<ElementId> GetStairsSupports() => Supports;
        public ICollection<ElementId> GetAssociatedRailings() => Railings;
    }
}

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        public ExternalServiceId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public interface IExternalServer
    {
        string GetName();
        string GetDescription();
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetVendorId();
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            /// <summary>
            /// A new GUID is made on each run here, while the host's exporter service has a fixed
            /// id.
            /// </summary>
            public static ExternalServiceId NavisworksExporterService { get; } = new ExternalServiceId(Guid.NewGuid());
        }
    }

    public class ExternalService
    {
        private readonly List<IExternalServer> m_servers = new List<IExternalServer>();
        public bool AddServer(IExternalServer server)
        {
            if (GetServer(server.GetServerId()) != null) return false;
            m_servers.Add(server);
            return true;
        }
        public IList<Guid> GetRegisteredServerIds() => m_servers.Select(s => s.GetServerId()).ToList();
        public IExternalServer GetServer(Guid serverId) => m_servers.Find(s => s.GetServerId() == serverId);
    }

    public static class ExternalServiceRegistry
    {
        private static readonly Dictionary<Guid, ExternalService> s_services = new Dictionary<Guid, ExternalService>();
        public static ExternalService GetService(ExternalServiceId serviceId)
        {
            lock (s_services)
            {
                if (!s_services.TryGetValue(serviceId.Guid, out ExternalService service))
                    s_services[serviceId.Guid] = service = new ExternalService();
                return service;
            }
        }
    }
}
