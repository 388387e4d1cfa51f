using System;
using System.Collections.Generic;

namespace NavisWorks23
{
    using Autodesk.Revit.DB;

    // A map keyed by element id and document, since ids repeat across linked documents
    internal interface IElementMap<T>
    {
        bool Contains(ElementId id, Document doc);
        void Add(ElementId id, Document doc, T value);
        bool TryGetValue(ElementId id, Document doc, out T value);
    }

    internal class ElementMap<T> : IElementMap<T>
    {
        private Dictionary<Tuple<ElementId, Document>, T> m_map = new Dictionary<Tuple<ElementId, Document>, T>();

        public bool Contains(ElementId id, Document doc)
        {
            return m_map.ContainsKey(Tuple.Create(id, doc));
        }

        public void Add(ElementId id, Document doc, T value)
        {
            m_map.Add(Tuple.Create(id, doc), value);
        }

        public bool TryGetValue(ElementId id, Document doc, out T value)
        {
            return m_map.TryGetValue(Tuple.Create(id, doc), out value);
        }
    }

    internal static class NativeModule
    {
        public static long ElementIdValue(ElementId id)
        {
            return id.Value;
        }

        // Drops what is cached for one export, so the next export reads the documents afresh
        public static void ReleaseWorkingData()
        {
            NwProperties.ReleaseCustomParams();
        }
    }
}
