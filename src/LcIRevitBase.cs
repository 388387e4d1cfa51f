/*
 * Drives one export of a Revit document into a native Navisworks scene and writes it to a cache
 * file. ExportScene sets up the working maps and the scene, lets the subclass choose the view and
 * the element set, then runs WalkElements on the host document and on each loaded link. Stairs are
 * recorded as groups first; every model element then gets a node with its properties, parented to
 * its stair or filed by level and category into a LayerGroupTree. AddLayers attaches the level
 * trees in elevation order and the scene is written. The finally block deletes any view made for
 * the export, destroys the scene and releases every group through CleanUpWorking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace NavisWorks23
{
    using Autodesk.Revit;

using ElementSet = Autodesk.Revit.DB.ElementSet;
    using Document = Autodesk.Revit.DB.Document;
    using Autodesk.Revit.DB;


    using Autodesk.Revit.DB.Architecture;
    using Autodesk.Revit.DB.Structure;
    using Autodesk.Revit.ApplicationServices;

    using API_PropertyAttribute = LcNwcPropertyAttribute;
    using Result = Autodesk.Revit.UI.Result;

    public abstract class LcIRevitBase
    {
        // Maintain a pointer into the scene we are filling - note this is _NOT_ ownership - just a reference.
        protected unsafe LcNwcScene* m_scene;
        protected Autodesk.Revit.DB.Document m_document;
        protected Autodesk.Revit.ApplicationServices.Application m_application;
        /// <summary>
        /// Path handed to LcNwcScene.WriteCache once the host and all links have been walked.
        /// </summary>
        protected string m_filename;

        protected string m_gridSystemName;

        protected string m_version_id;
        protected int m_number_of_saves;

        // main_view is the view specified in the export settings dialog which we will 
        // export
        protected Autodesk.Revit.DB.View m_main_view;

        // converted_view is the 3d view which we will export.  It may be created by us.
        protected Autodesk.Revit.DB.View3D m_converted_view;

        // converted_view_was_created is an internal flag indicating whether we created
        // the view
        protected bool m_converted_view_was_created = false;
        // Holding the groups in the order of the WalkInfo, which contains info on 
        // where the group will appear in the Walk List
        protected System.Collections.Generic.List<GroupTree> m_pGroups;
        // A map of revit element id's to layer group objects
        protected System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, LayerGroupTree> m_level_to_group;
        // a list of maps of ids to LayerGroupTree objects, one per link 
        protected System.Collections.Generic.IDictionary<Autodesk.Revit.DB.ElementId, 
          System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, 
          LayerGroupTree>> m_linked_docs_level_groups;
        // A map of Revit element id's to the state of the group owning them
        private IElementMap<OwnerState> m_owning_obj;

        /// <summary>
        /// Called by ExportScene for the host document and again for each loaded link, to get the
        /// elements to walk.
        /// </summary>
        public abstract ElementSet GetElementSet(Document document);

        /// <summary>
        /// Called once at the start of ExportScene, before anything is walked. A subclass may build
        /// its view through Create3DView, which reports the new view's name through the ref
        /// argument.
        /// </summary>
        public abstract void SetConvertedView(ref string created_view_name);

        /// <summary>
        /// Appended to the caller's message after a successful write, unless it is null or empty.
        /// </summary>
        protected abstract string GetSceneStatisticsInfo();


        /// <summary>
        /// Uses the first 3D view family type for which an isometric view can be made. That type is
        /// duplicated and its default template cleared. The new view is named with a fresh GUID,
        /// which is also handed back through created_view_name. Each display setting has its own
        /// try, so one the view refuses does not stop the rest.
        /// </summary>
        protected void Create3DView(ref string created_view_name)
        {
            // Find isometric view family
            FilteredElementCollector views_collector =
                new FilteredElementCollector(m_document).OfClass(typeof(Autodesk.Revit.DB.ViewFamilyType));
            Autodesk.Revit.DB.View3D new_3d = null;
            foreach (var v in views_collector)
            {
                if (v is Autodesk.Revit.DB.ViewFamilyType vf &&
                  vf.ViewFamily == Autodesk.Revit.DB.ViewFamily.ThreeDimensional)
                {
                    vf = vf.Duplicate("Navisworks 3D") as Autodesk.Revit.DB.ViewFamilyType;
                    vf.DefaultTemplateId = Autodesk.Revit.DB.ElementId.InvalidElementId;
                    // Grab the iso camera
                    new_3d = Autodesk.Revit.DB.View3D.CreateIsometric(m_document, vf.Id);
                    // If no isometric view comes back, the loop moves on to the next 3D family
                    // type.
                    if (new_3d != null)
                    {
                        string uuid_str = Guid.NewGuid().ToString();
                        created_view_name = uuid_str;
                        new_3d.Name = uuid_str;
                        try { new_3d.DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine; }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                        try { new_3d.DisplayStyle = Autodesk.Revit.DB.DisplayStyle.ShadingWithEdges; }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                        try { new_3d.PartsVisibility = Autodesk.Revit.DB.PartsVisibility.ShowPartsAndOriginal; }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                        try
                        {
                            foreach (Category c in m_document.Settings.Categories)
                            {
                                // Only the mass category is touched, and only if the view lets its
                                // visibility change. It is then made visible and the search stops.
                                if (c != null && c.BuiltInCategory == BuiltInCategory.OST_Mass)
                                {
                                    if (!new_3d.CanCategoryBeHidden(c.Id)) break;
                                    new_3d.SetCategoryHidden(c.Id, false);
                                    break;
                                }
                            }
                        }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                        break;
                    }
                }
            }

            // Set even when no view could be made, which leaves a null view; ExportScene checks
            // for null before deleting.
            m_converted_view = new_3d;
            m_converted_view_was_created = true;
        }

        /// <summary>
        /// Disposes every group the walk created: stair and link groups in m_pGroups, and every
        /// level tree of the host and of each link. The level maps are iterated without a null
        /// check, so this relies on ExportScene having created them first.
        /// </summary>
        protected virtual void CleanUpWorking()
        {
            m_application = null;
            m_document = null;
            if (m_pGroups != null)
            {
                foreach (var pGroup in m_pGroups)
                {
                    if (pGroup != null)
                    {
                        pGroup.Dispose();
                    }
                }
                m_pGroups.Clear();
            }
            foreach (var pair in m_level_to_group)
            {
                LayerGroupTree pGroup = pair.Value;
                if (pGroup != null)
                {
                    pGroup.Dispose();
                }
            }

            m_level_to_group.Clear();

            foreach (var pair in m_linked_docs_level_groups)
            {
                System.Collections.Generic.Dictionary<ElementId,
                  LayerGroupTree> level_to_group = pair.Value;
                foreach (var pair2 in level_to_group)
                {
                    LayerGroupTree pGroup = pair2.Value;
                    if (pGroup != null)
                    {
                        pGroup.Dispose();
                    }
                }
                level_to_group.Clear();
            }
            m_linked_docs_level_groups.Clear();

            NativeModule.ReleaseWorkingData();
        }

        /// <summary>
        /// Walks the elements of the export's scope into a new scene and writes it to m_filename.
        /// Linked documents are walked after the host's, each with its own levels under a group.
        /// </summary>
        protected unsafe Result ExportScene(RevitProgress progress, ref string message)
        {
            // LiNwcApiInitialise runs only while LcAdaptationGlobals.yr is false. The flag is then
            // set, so later exports in the same process skip the call.
            if (!LcAdaptationGlobals.yr)
            {
                Module1.LiNwcApiInitialise();
                LcAdaptationGlobals.yr = true;
            }
            // The working maps and the scene are made before the try, so the finally block and
            // CleanUpWorking within it always find them.
            m_pGroups = new List<GroupTree>();
            m_level_to_group = new Dictionary<ElementId, LayerGroupTree>();
            m_linked_docs_level_groups = new Dictionary<ElementId, Dictionary<ElementId, LayerGroupTree>>();
            m_owning_obj = new ElementMap<OwnerState>();
            m_scene = LcNwcScene.Create();
            try
            {
                string created_view_name = null;
                SetConvertedView(ref created_view_name);
                progress.SetProgressLabel("Exporting elements");
                var links = new List<RevitLinkInstance>();
                // The host walk fills m_level_to_group and collects link instances. Its layers go
                // straight into the scene because the parent passed to AddLayers is null.
                if (!WalkElements(GetElementSet(m_document), m_document, m_level_to_group, links, progress))
                {
                    // The finally block still runs on cancel: no file is written, but a created
                    // view is deleted and the scene and groups are released.
                    return Result.Cancelled;
                }
                AddLayers(m_level_to_group, m_document, null);
                foreach (RevitLinkInstance link in links)
                {
                    Document linkDoc = link.GetLinkDocument();
                    // A link whose document is not loaded gives no document and is skipped without
                    // making a group.
                    if (linkDoc == null)
                    {
                        continue;
                    }
                    var levels = new Dictionary<ElementId, LayerGroupTree>();
                    // The level map and the link's group are registered before the walk, so a
                    // cancel partway through still leaves them for CleanUpWorking to dispose.
                    m_linked_docs_level_groups.Add(link.Id, levels);
                    var linkGroup = new GroupTree(link, GroupTreeType.kGroupTreeTypeGroup);
                    m_pGroups.Add(linkGroup);
                    // Links inside a link are not followed.
                    if (!WalkElements(GetElementSet(linkDoc), linkDoc, levels, new List<RevitLinkInstance>(), progress))
                    {
                        return Result.Cancelled;
                    }
                    AddLayers(levels, linkDoc, linkGroup.Node());
                    // The link group, holding the link's levels, becomes one top-level scene node
                    // after the host's levels.
                    LcNwcScene.AddNode(m_scene, linkGroup.Node());
                }
                progress.SetProgressLabel("Writing file");
                TimingReporter.Start("Writing " + m_filename);
                LcNwcScene.WriteCache(m_scene, m_filename);
                TimingReporter.Stop();
                string statistics = GetSceneStatisticsInfo();
                if (!String.IsNullOrEmpty(statistics))
                {
                    message += statistics;
                }
                return Result.Succeeded;
            }
            finally
            {
                // The view is deleted only when this export created it, inside a transaction of
                // its own.
                if (m_converted_view_was_created && m_converted_view != null)
                {
                    using (var transaction = new Transaction(m_document, "Delete export view"))
                    {
                        transaction.Start();
                        m_document.Delete(m_converted_view.Id);
                        transaction.Commit();
                    }
                }
                LcNwcScene.Destroy(m_scene);
                m_scene = null;
                CleanUpWorking();
            }
        }

        /// <summary>
        /// Stair ownership is recorded before any element is placed, so that a run, landing or
        /// support finds its stair wherever it comes in the set. Links are handed back to the
        /// caller. False when the export is to stop.
        /// </summary>
        private unsafe bool WalkElements(ElementSet elements, Document doc,
          Dictionary<ElementId, LayerGroupTree> levels, List<RevitLinkInstance> links, RevitProgress progress)
        {
            // The first pass keeps only elements with a model category, so elements with no
            // category or any other category type are left out. It also gives each stair its group
            // and ownership entries before any node is placed.
            var walked = new List<Element>();
            var stairGroups = new Dictionary<ElementId, GroupTree>();
            foreach (Element element in elements)
            {
                if (element is RevitLinkInstance link)
                {
                    links.Add(link);
                }
                else if (element.Category != null && element.Category.CategoryType == CategoryType.Model)
                {
                    walked.Add(element);
                    if (element is Stairs stairs)
                    {
                        var stairGroup = new GroupTree(stairs, GroupTreeType.kGroupTreeTypeGroup);
                        m_pGroups.Add(stairGroup);
                        stairGroups.Add(stairs.Id, stairGroup);
                        BuildStairMappings(stairs, doc, stairGroup);
                    }
                }
            }
            for (int i = 0; i < walked.Count; i++)
            {
                if (!progress.GetKeepGoing())
                {
                    return false;
                }
                // Progress is reported before the element is handled. For example, the 4th of 8
                // elements (i = 3) reports 100 * 3 / 8 = 37 with integer division.
                progress.SetPercentDone(100 * i / walked.Count);
                Element element = walked[i];
                GroupTree stairGroup;
                // A stair is represented by its own group's node. Runs, landings and supports
                // parented to that node therefore end up inside the stair.
                GroupNode node = stairGroups.TryGetValue(element.Id, out stairGroup) ? stairGroup.Node() : new GroupNode(element.Name, false);
                AddProperties(element, doc, node);
                OwnerState owner;
                // Lookups pass the document along with the id. Railings are in the map with
                // parenting off, so they fall through to their level like other elements.
                if (m_owning_obj.TryGetValue(element.Id, doc, out owner) && owner.ShouldBeParentedTo())
                {
                    owner.Owner().Node().AddNode(node);
                }
                else
                {
                    LayerGroupTree layer;
                    // The level tree is made for the first element met on that level; later
                    // elements with the same LevelId share it.
                    if (!levels.TryGetValue(element.LevelId, out layer))
                    {
                        layer = new LayerGroupTree(doc.GetElement(element.LevelId), doc);
                        levels.Add(element.LevelId, layer);
                    }
                    layer.AddElementNode(element, node);
                }
                // Plain nodes are released here once attached. A stair's node belongs to its
                // GroupTree, which CleanUpWorking disposes.
                if (stairGroup == null)
                {
                    node.Dispose();
                }
            }
            // Checked once more so that a cancel during the last element is still reported.
            return progress.GetKeepGoing();
        }

        // The layers join the scene, or the link's group, in order of elevation
        private unsafe void AddLayers(Dictionary<ElementId, LayerGroupTree> levels, Document doc, GroupNode parent)
        {
            // Keys that do not resolve to a Level keep LevelNode's default elevation of
            // double.MinValue, so they sort before every real level. The sort is ascending:
            // elevations 10, 0 and -3 are attached as -3, 0, 10. List.Sort is not stable, so
            // levels at equal elevation have no fixed order.
            var ordered = new List<LevelNode>();
            foreach (var pair in levels)
            {
                var levelNode = new LevelNode(pair.Value.Node());
                Level level = doc.GetElement(pair.Key) as Level;
                if (level != null)
                {
                    levelNode.elevation = level.Elevation;
                }
                ordered.Add(levelNode);
            }
            ordered.Sort(LevelNode.OrderByElevation);
            foreach (LevelNode levelNode in ordered)
            {
                if (parent != null)
                {
                    parent.AddNode(levelNode.node);
                }
                else
                {
                    LcNwcScene.AddNode(m_scene, levelNode.node);
                }
            }
        }

        /// <summary>
        /// The element's parameters, with its Id, go on its node; project parameters, URLs and the
        /// structural values of its first material each get an attribute of their own.
        /// </summary>
        private unsafe void AddProperties(Element element, Document doc, GroupNode node)
        {
            using (var props = new NwProperties(element))
            {
                // The element's own id is added so that it shows as an "Id" property in the
                // Element attribute, next to its parameters.
                props.AddElemId(new ElementItem(element.Id, doc));
                var ids = props.GetElemIds().Select(item =>
                  new NamedData("Id", "LcRevitData_ElementId", LcNwcData.Create(NativeModule.ElementIdValue(item.m_id)))).ToList();
                var urls = props.GetURLs().Select(url =>
                  new NamedData(url.m_name, "LcRevitData_URL", LcNwcData.Create(url.m_url))).ToList();
                // Parameters flagged custom go to Project Parameters; all the rest, plus the ids,
                // go to Element.
                AddAttribute(node, "Element", "LcRevitData_Element", props.GetProperties().Where(nd => !nd.m_custom).Concat(ids));
                AddAttribute(node, "Project Parameters", "LcRevitData_Custom", props.GetProperties().Where(nd => nd.m_custom));
                AddAttribute(node, "Hyperlinks", "LcRevitData_Hyperlinks", urls);
                // Only the NamedData made here for ids and URLs are disposed here. The parameter
                // entries belong to props and are released when the using block ends, after every
                // AddAttribute call has read them.
                foreach (NamedData nd in ids.Concat(urls))
                {
                    nd.Dispose();
                }
            }
            // Only the first of the element's non-paint material ids that resolves to a Material
            // is used; an element without one gets no Material attribute.
            Material material = element.GetMaterialIds(false).Select(doc.GetElement).OfType<Material>().FirstOrDefault();
            if (material != null)
            {
                API_PropertyAttribute* attribute = API_PropertyAttribute.Create("Material", "LcRevitData_Material");
                LcNwcData* name = LcNwcData.Create(material.Name);
                API_PropertyAttribute.AddProperty(attribute, "Name", "LcRevitData_MaterialName", name);
                LcNwcData.Destroy(name);
                // ProcessMaterial adds any structural values the material's class calls for to the
                // same attribute before it is attached. The attribute is destroyed right after
                // AddAttribute.
                new MaterialParamsSpecific(material, attribute).ProcessMaterial();
                node.AddAttribute(attribute);
                API_PropertyAttribute.Destroy(attribute);
            }
        }

        // An attribute with no properties is left out
        private static unsafe void AddAttribute(GroupNode node, string name, string internalName, IEnumerable<NamedData> properties)
        {
            // Creating the native attribute only on the first property is how an empty set gets
            // dropped. When one is made, it is destroyed here after being added to the node.
            API_PropertyAttribute* attribute = null;
            foreach (NamedData nd in properties)
            {
                if (attribute == null)
                {
                    attribute = API_PropertyAttribute.Create(name, internalName);
                }
                API_PropertyAttribute.AddProperty(attribute, nd.m_public_name, nd.m_internal_name, nd.m_data);
            }
            if (attribute != null)
            {
                node.AddAttribute(attribute);
                API_PropertyAttribute.Destroy(attribute);
            }
        }

        /// <summary>
        /// Railings are recorded with parenting off; landings, runs and supports with it on. An id
        /// already in the map keeps its first owner, so a part listed by two stairs stays with the
        /// stair met first in the element set.
        /// </summary>
        private void BuildStairMappings(Stairs stairs, Document doc, GroupTree stair_node)
        {
            foreach(ElementId railingId in stairs.GetAssociatedRailings())
            {
                if (!m_owning_obj.Contains(railingId, doc))
                {
                    m_owning_obj.Add(railingId, doc, new OwnerState(stair_node, false));
                }
            }
            foreach(ElementId landingId in stairs.GetStairsLandings())
            {
                if (!m_owning_obj.Contains(landingId, doc))
                {
                    m_owning_obj.Add(landingId, doc, new OwnerState(stair_node, true));
                }
            }
            foreach(ElementId runId in stairs.GetStairsRuns())
            {
                if (!m_owning_obj.Contains(runId, doc))
                {
                    m_owning_obj.Add(runId, doc, new OwnerState(stair_node, true));
                }
            }
            foreach(ElementId supportId in stairs.GetStairsSupports())
            {
                if (!m_owning_obj.Contains(supportId, doc))
                {
                    m_owning_obj.Add(supportId, doc, new OwnerState(stair_node, true));
                }
            }
        }
    }

    /// <summary>
    /// Times one step at a time with a single static stopwatch. A Start before the previous Stop
    /// restarts the clock and replaces the message. Stop writes the label and the elapsed time to
    /// the console.
    /// </summary>
    internal class TimingReporter
    {
        static Stopwatch m_timer = new Stopwatch();
        static string m_message;

        public static void Start(string message)
        {
            m_message = message;
            m_timer.Restart();
        }

        public static void Stop()
        {
            m_timer.Stop();
            Console.WriteLine("TIMING: " + m_message + " - " + m_timer.Elapsed);
        }
    }
}
