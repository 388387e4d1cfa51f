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


    using Conversion = Conversion_Rvt2Nwd;
    using Autodesk.Revit.DB.Architecture;
    using Autodesk.Revit.DB.Structure;
    using Plane = Autodesk.Navisworks.Api.Plane;
    using Autodesk.Revit.ApplicationServices;

    using API_MaterialAsset = LcNwcMaterialAsset;
    using API_Material = LcNwcMaterial;
    using API_PropertyAttribute = LcNwcPropertyAttribute;

    public abstract class LcIRevitBase
    {
        // Maintain a pointer into the scene we are filling - note this is _NOT_ ownership - just a reference.
        protected unsafe LcNwcScene* m_scene;
        protected Autodesk.Revit.DB.Document m_document;
        protected Autodesk.Revit.ApplicationServices.Application m_application;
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

        public abstract ElementSet GetElementSet(Document document);

        public abstract void SetConvertedView(ref string created_view_name);

        protected abstract string GetSceneStatisticsInfo();


        /// <summary>
        /// Duplicates the first 3D view family type, clears its template, and creates an isometric
        /// view named with a fresh GUID so the name cannot clash. Must run inside an open
        /// transaction.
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
                    // A new duplicate named "Navisworks 3D" is made on each call. Clearing the
                    // default template keeps the settings below from being overridden.
                    vf = vf.Duplicate("Navisworks 3D") as Autodesk.Revit.DB.ViewFamilyType;
                    vf.DefaultTemplateId = Autodesk.Revit.DB.ElementId.InvalidElementId;
                    // Grab the iso camera
                    new_3d = Autodesk.Revit.DB.View3D.CreateIsometric(m_document, vf.Id);
                    if (new_3d != null)
                    {
                        string uuid_str = Guid.NewGuid().ToString();
                        created_view_name = uuid_str;
                        new_3d.Name = uuid_str;
                        // Each setting is tried separately, so one the view rejects does not stop
                        // the rest.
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
                                if (c != null && c.BuiltInCategory == BuiltInCategory.OST_Mass)
                                {
                                    // Mass is unhidden only when the view allows it. The loop
                                    // stops at the first mass category either way.
                                    if (!new_3d.CanCategoryBeHidden(c.Id)) break;
                                    new_3d.SetCategoryHidden(c.Id, false);
                                    break;
                                }
                            }
                        }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                        // Stops after the first view family type that gives a view.
                        break;
                    }
                }
            }

            // Marked as created even when no 3D family was found and new_3d is null, so callers
            // must check for a null view.
            m_converted_view = new_3d;
            m_converted_view_was_created = true;
        }

        /// <summary>
        /// Releases groups first, then per-document and per-link level maps, then native working
        /// data. m_level_to_group and m_linked_docs_level_groups must be non-null here, unlike
        /// m_pGroups.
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
                if (m_pGroups is IDisposable) ((IDisposable)m_pGroups).Dispose();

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
            if (m_level_to_group is IDisposable) ((IDisposable)m_level_to_group).Dispose();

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
                if (level_to_group is IDisposable) ((IDisposable)level_to_group).Dispose();
            }
            m_linked_docs_level_groups.Clear();
            if (m_linked_docs_level_groups is IDisposable) ((IDisposable)m_linked_docs_level_groups).Dispose();

            NativeModule.ReleaseWorkingData();
        }

        /// <summary>
        /// The first owner recorded for an id wins. Railings are owned but not parented; landings,
        /// runs and supports are parented under the stair node.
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
    /// Static state: overlapping Start calls overwrite each other's message and timer.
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
