using System;
using System.Collections.Generic;

namespace NavisWorks23
{
    using Autodesk.Revit.DB;

    // One property as it goes to the scene; it owns its data
    public class NamedData : IDisposable
    {
        public string m_public_name;
        public string m_internal_name;
        public unsafe LcNwcData* m_data;
        public bool m_custom;
        public int m_prop_order;

        public unsafe NamedData(string publicName, string internalName, LcNwcData* data)
        {
            m_public_name = publicName;
            m_internal_name = internalName;
            m_data = data;
        }

        #region Disposable Code
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (m_data != null)
            {
                LcNwcData.Destroy(m_data);
                m_data = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion // Disposable Code
    }

    // An exported element, by its id in its own document
    public class ElementItem
    {
        public ElementId m_id;
        public Document m_document;

        public ElementItem(ElementId id, Document document)
        {
            m_id = id;
            m_document = document;
        }
    }

    // A parameter whose value is a URL
    public class URLParameter
    {
        public string m_name;
        public string m_url;

        public URLParameter(string name, string url)
        {
            m_name = name;
            m_url = url;
        }
    }

    // The project parameters bound in a document. The comparer matches a parameter's definition
    // to the bound one by id or GUID, not by object.
    internal class CustomParameters : HashSet<Definition>
    {
        public CustomParameters(Document doc)
            : base(new DefinitionComparer())
        {
            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                Add(iterator.Key);
            }
        }
    }
}
