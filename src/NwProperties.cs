using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS1591  // Missing XML comment for publicly visible type or member

namespace NavisWorks23
{
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using API_PropertyAttribute = LcNwcPropertyAttribute;

    // holder class to gather data about a node as we walk the revit document
    public partial class NwProperties : IDisposable
    {
        // Flag to indicate if this tree has previously been resolved
        public bool resolved;

        // Element Ids
        private System.Collections.Generic.List<ElementItem> m_element_ids;

        // Type Element Id -- used for determining what type this is
        private ElementId m_type_id;

        /// <summary>
        /// True when the element passed in is itself an ElementType, not an instance.
        /// </summary>
        private bool m_isTypeObj;

        // All the properties in a map by RevitPropertyType
        private PropsMap m_all_props;

        private System.Collections.Generic.IDictionary<string,
          System.Collections.Generic.List<NamedData>> m_common_data;

        // URL parameters
        private System.Collections.Generic.IList<URLParameter> m_urls;

        // For Custom Parameter, there may be multiple ElementIds, so keep the overall
        // CustomParameters so we can check this in ProcessForBuiltIn
        private CustomParameters m_customParams;
        /// <summary>
        /// Shared by every instance and keyed by document, so custom parameters are held per
        /// document across elements.
        /// </summary>
        private static System.Collections.Generic.IDictionary<
          Autodesk.Revit.DB.Document, CustomParameters> s_customParams;

        /// <summary>
        /// Extract_classname determines whether we should also
        /// export parameters specific to specific object classes, for
        /// instance, Wall:WALL_BASE_IS_ATTACHED
        /// </summary>
        private static bool s_extract_classname;

        /// <summary>
        /// This overload skips the element-specific checks and custom-parameter setup, so
        /// m_customParams stays unset and no property is flagged custom.
        /// </summary>
        public NwProperties(System.Collections.Generic.IEnumerable<Parameter> @params, Document doc)
        {
            m_all_props = new PropsMap();
            m_element_ids = new System.Collections.Generic.List<ElementItem>();
            m_common_data = new System.Collections.Generic.SortedDictionary<string,
              System.Collections.Generic.List<NamedData>>();
            m_isTypeObj = false;
            resolved = false;
            ProcessParameters(@params, doc);
        }

        /// <summary>
        /// Order matters: custom parameters must be initialised before ProcessParameters so AddData
        /// can flag them, and CheckMissingCalcs runs last, after the parameters have been read.
        /// </summary>
        public NwProperties(Element element)
        {
            m_all_props = new PropsMap();
            m_element_ids = new System.Collections.Generic.List<ElementItem>();
            m_common_data = new System.Collections.Generic.SortedDictionary<string,
              System.Collections.Generic.List<NamedData>>();
            m_type_id = element.GetTypeId();
            m_isTypeObj = element is ElementType;
            resolved = false;
            var doc = element.Document;
            InitCustomParams(doc);
            CheckHostRef(element);
            CheckColumnLength(element);
            CheckWorkset(element);
            ProcessParameters(element.GetOrderedParameters(), doc);
            CheckMissingCalcs(element);
        }

        ~NwProperties()
        {
            Dispose(false);
        }

        #region PropertiesInterface
        public void AddElemId(ElementItem propElement)
        {
            m_element_ids.Add(propElement);
        }

        public System.Collections.Generic.List<ElementItem> GetElemIds()
        {
            return m_element_ids;
        }

        public System.Collections.Generic.IEnumerable<URLParameter> GetURLs()
        {
            return m_urls;
        }
        #endregion

        /// <summary>
        /// Builds the internal property name: the element id for built-in parameters,
        /// otherwise the definition's name, followed by the short name of its
        /// parameter group when there is one.
        /// </summary>
        /// <returns>the internal name, prefixed with "lcldrevit_parameter_"</returns>
        private string BuildInternalName(Definition def)
        {
            var str = "";
            string this_id;

            InternalDefinition id_def = def as InternalDefinition;
            // Built-in parameters are named by their id, which is the same in every document and
            // language. Others fall back to the definition name.
            if ((id_def != null) && (id_def.BuiltInParameter != BuiltInParameter.INVALID))
            {
                this_id = id_def.Id.ToString();
            }
            else
            {
                //
                // use the definition's name, followed by the short name of the
                // parameter group if it has one
                //
                var group_id = def.GetGroupTypeId();
                str = "";
                if (group_id != null) { str = group_id.TypeId; }
                if (!String.IsNullOrWhiteSpace(str))
                {
                    // Takes the text between the first colon and the first hyphen of the group
                    // type id. For "a:b-c" this gives "B". If the colon is missing or comes after
                    // the hyphen, the whole type id is kept as the suffix.
                    var colon = str.IndexOf(":");
                    var hyphen = str.IndexOf("-");
                    // colon > 0 also requires at least one character before the colon.
                    if ((colon < hyphen) && (colon > 0))
                    {
                        str = str.Substring(colon + 1, hyphen - colon - 1).ToUpperInvariant();
                    }
                }
                if (!String.IsNullOrWhiteSpace(str))
                {
                    this_id = def.Name + "_PG_" + str;
                }
                else
                {
                    this_id = def.Name;
                }
            }
            return "lcldrevit_parameter_" + this_id;
        }

        private unsafe void AddData(LcNwcData* data, Definition def)
        {
            // def is dereferenced here, before the null check below, so a null def throws at this
            // line.
            NamedData nd = new NamedData(def.Name, BuildInternalName(def), data);
            if ((def != null) && (m_customParams != null))
            {
                if (m_customParams.Contains(def))
                {
                    nd.m_custom = true;
                }
            }
            m_all_props.AddProperty(nd);
        }

        private bool IsCustomParam(Definition def)
        {
            if (m_customParams != null && m_customParams.Contains(def))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #region Disposable Code
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both branches do the same work. m_common_data is assumed non-null, which both
        /// constructors ensure.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_all_props != null)
                {
                    m_all_props.Dispose();
                }
                m_common_data.Clear();
            }
            else
            {
                if (m_all_props != null)
                {
                    m_all_props.Dispose();
                }
                m_common_data.Clear();
            }
        }
        #endregion // Disposable Code
    }
}
