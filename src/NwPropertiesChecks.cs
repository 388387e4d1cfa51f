using System;
using System.Collections.Generic;
using System.Linq;

namespace NavisWorks23
{
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

    public partial class NwProperties
    {
        /// <summary>
        /// The document's project parameters are read once per export and shared by its elements.
        /// </summary>
        private void InitCustomParams(Document doc)
        {
            if (s_customParams == null)
            {
                s_customParams = new Dictionary<Document, CustomParameters>();
            }
            if (!s_customParams.TryGetValue(doc, out m_customParams))
            {
                m_customParams = new CustomParameters(doc);
                s_customParams.Add(doc, m_customParams);
            }
        }

        internal static void ReleaseCustomParams()
        {
            s_customParams = null;
        }

        // A hosted instance, such as a door in a wall, names its host
        private unsafe void CheckHostRef(Element element)
        {
            FamilyInstance instance = element as FamilyInstance;
            if (instance != null && instance.Host != null)
            {
                m_all_props.AddProperty(new NamedData("Host", "lcldrevit_host", LcNwcData.Create(instance.Host.Name)));
            }
        }

        // A structural column runs from its base level and offset to its top level and offset
        private unsafe void CheckColumnLength(Element element)
        {
            FamilyInstance instance = element as FamilyInstance;
            if (instance == null || instance.StructuralType != StructuralType.Column)
            {
                return;
            }
            double Height(BuiltInParameter levelParam, BuiltInParameter offsetParam)
            {
                Parameter levelId = element.get_Parameter(levelParam);
                Level level = levelId == null ? null : element.Document.GetElement(levelId.AsElementId()) as Level;
                Parameter offset = element.get_Parameter(offsetParam);
                return level == null ? double.NaN : level.Elevation + (offset != null ? offset.AsDouble() : 0.0);
            }
            double length = Height(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)
                - Height(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
            if (!double.IsNaN(length))
            {
                m_all_props.AddProperty(new NamedData("Length", "lcldrevit_column_length", LcNwcData.Create(length)));
            }
        }

        private unsafe void CheckWorkset(Element element)
        {
            Document doc = element.Document;
            if (!doc.IsWorkshared || element.WorksetId == null)
            {
                return;
            }
            Workset workset = doc.GetWorksetTable().GetWorkset(element.WorksetId);
            if (workset != null)
            {
                m_all_props.AddProperty(new NamedData("Workset", "lcldrevit_workset", LcNwcData.Create(workset.Name)));
            }
        }

        /// <summary>
        /// Each parameter with a value becomes a property, unless one of its name is held already.
        /// URL parameters are also kept as links.
        /// </summary>
        private unsafe void ProcessParameters(IEnumerable<Parameter> @params, Document doc)
        {
            if (m_urls == null)
            {
                m_urls = new List<URLParameter>();
            }
            foreach (Parameter param in @params)
            {
                Definition def = param.Definition;
                object value = ParameterValue(param, doc);
                if (value == null || m_all_props.ContainsKey(def, IsCustomParam(def)))
                {
                    continue;
                }
                AddData(LcNwcData.Create(value), def);
                if (def.GetDataType() == SpecTypeId.String.Url)
                {
                    m_urls.Add(new URLParameter(def.Name, param.AsString()));
                }
            }
        }

        // The ordered parameters leave out the computed area and volume of some elements
        private void CheckMissingCalcs(Element element)
        {
            ProcessParameters(new[] { BuiltInParameter.HOST_AREA_COMPUTED, BuiltInParameter.HOST_VOLUME_COMPUTED }
                .Select(element.get_Parameter).Where(param => param != null), element.Document);
        }

        /// <summary>
        /// The parameter's value, an element it refers to by name; null when it has none.
        /// </summary>
        internal static object ParameterValue(Parameter param, Document doc)
        {
            if (!param.HasValue)
            {
                return null;
            }
            switch (param.StorageType)
            {
                case StorageType.Double:
                    return param.AsDouble();
                case StorageType.Integer:
                    return param.AsInteger();
                case StorageType.String:
                    return param.AsString();
                case StorageType.ElementId:
                    Element target = doc.GetElement(param.AsElementId());
                    return target != null ? target.Name : null;
            }
            return null;
        }

        // The properties in the order they were added
        public IEnumerable<NamedData> GetProperties()
        {
            return m_all_props.Values().OrderBy(nd => nd.m_prop_order);
        }
    }
}
