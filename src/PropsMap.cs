/*
 * Collects an element's parameter entries keyed by public name. Custom entries get a "_CUSTOM"
 * suffix, so a project parameter and a built-in one of the same name are both kept. A second entry
 * with the same key replaces the first. Values come back in sorted key order, not insertion order.
 * Dispose or the finalizer disposes every stored entry, so entries taken from Values must not be
 * used after the map is released.
 */
using System;

namespace NavisWorks23
{
using API_PropertyAttribute = LcNwcPropertyAttribute;

    // Property container class which allows us to check if we contain a given property
    class PropsMap : IDisposable
    {
        private System.Collections.Generic.IDictionary<string, NamedData> m_props;

        public PropsMap()
        {
            m_props = new System.Collections.Generic.SortedDictionary<string, NamedData>();
        }
        ~PropsMap()
        {
            Dispose(false);
        }

        /// <summary>
        /// Matches AddProperty's keys only when the stored entry's public name is the definition's
        /// name.
        /// </summary>
        public bool ContainsKey(Autodesk.Revit.DB.Definition d, bool is_custom)
        {
            if (is_custom)
            {
                return m_props.ContainsKey(d.Name + "_CUSTOM");
            }
            else
            {
                return m_props.ContainsKey(d.Name);
            }
        }

        public void AddProperty(NamedData propData)
        {
            // The order is the entry count before adding, so the third distinct property gets 2.
            propData.m_prop_order = m_props.Count;
            if (propData.m_custom)
            {
                m_props[propData.m_public_name + "_CUSTOM"] = propData;
            }
            else
            {
                m_props[propData.m_public_name] = propData;
            }
        }

        public System.Collections.Generic.IEnumerable<NamedData> Values()
        {
            return m_props.Values;
        }

        #region Disposable Code
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_props != null)
                {
                    foreach (var pair in m_props)
                    {
                        NamedData nd = pair.Value;
                        if (nd != null)
                        {
                            nd.Dispose();
                        }
                    }
                    m_props.Clear();
                }
            }
            else
            {
                if (m_props != null)
                {
                    foreach (var pair in m_props)
                    {
                        NamedData nd = pair.Value;
                        if (nd != null)
                        {
                            nd.Dispose();
                        }
                    }
                    m_props.Clear();
                }
            }
        }
        #endregion // Disposable Code
    }
}
