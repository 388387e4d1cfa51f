/*
 * Builds one level's layer tree for the export. Under the base GroupTree's root node, elements are
 * sorted into category, then family, then type groups. Each group node is made once and found
 * again by a string key in one of three sorted maps. The maps serve both for lookup and for
 * holding the nodes, so that Dispose can release them, deepest level first, before the base tree
 * is released. The exporter's element walk makes one instance per level and calls AddElementNode
 * for each element it files on that level.
 */
using System;
using System.Collections.Generic;


namespace NavisWorks23
{
using Autodesk.Revit.DB;

    public class LayerGroupTree : GroupTree 
    {
        // Since we are not really walking the hierarchy we have to hard code the mapping down to element type
        // Note: Although families are stored uniquely for each family type, there is only one layer exported as a common child
        //       containing internal elements for all families types that share a family. 
        private System.Collections.Generic.SortedDictionary<string, GroupNode> m_categories;
        private System.Collections.Generic.SortedDictionary<string, GroupNode> m_families;
        private System.Collections.Generic.SortedDictionary<string, GroupNode> m_types;

        /// <summary>
        /// Document used to resolve each element's type id into its ElementType.
        /// </summary>
        private Document m_doc;

        public LayerGroupTree(Element element, Document doc)
            : base(element, GroupTreeType.kGroupTreeTypeLayer)
        {
            // If an allocation throws, the flag stays false and the finally block releases the
            // base tree. No reference to a half-built object reaches the caller, so nothing else
            // would release it.
            bool constructed = false;
            try
            {
                m_categories = new System.Collections.Generic.SortedDictionary<string, GroupNode>();
                m_families = new System.Collections.Generic.SortedDictionary<string, GroupNode>();
                m_types = new System.Collections.Generic.SortedDictionary<string, GroupNode>();
                m_doc = doc;
                constructed = true;
            }
            finally
            {
                if (!constructed) base.Dispose(true);
            }
        }

        /// <summary>
        /// Puts the element's node under its category, family and type nodes, each made the first
        /// time it is met. An element without a type stands directly under its category.
        /// </summary>
        public void AddElementNode(Element element, GroupNode node)
        {
            // Returns the cached group for key, or makes one called name, attaches it to parent
            // and caches it. The key is fuller than the name, so equally named families or types
            // in different categories stay apart.
            GroupNode Child(SortedDictionary<string, GroupNode> map, string key, string name, GroupNode parent)
            {
                GroupNode child;
                if (!map.TryGetValue(key, out child))
                {
                    child = new GroupNode(name, false);
                    parent.AddNode(child);
                    map.Add(key, child);
                }
                return child;
            }
            // An element with no category goes into a group with an empty name, which all such
            // elements on the level share.
            string category = element.Category != null ? element.Category.Name : "";
            GroupNode group = Child(m_categories, category, category, Node());
            ElementType type = m_doc.GetElement(element.GetTypeId()) as ElementType;
            if (type != null)
            {
                // Keys grow from the category down, while nodes carry only their own name. For
                // example, category "Walls", family "Basic Wall" and type "Generic" give keys
                // "Walls", "Walls:Basic Wall" and "Walls:Basic Wall:Generic", and nodes named
                // "Walls", "Basic Wall" and "Generic".
                string family = category + ":" + type.FamilyName;
                group = Child(m_families, family, type.FamilyName, group);
                group = Child(m_types, family + ":" + type.Name, type.Name, group);
            }
            group.AddNode(node);
        }

        protected override void Dispose(bool disposing)
        {
            // Both branches release the group nodes in the same order (types, then families, then
            // categories) and differ only in the flag passed to the base. The finally block
            // releases the base even if a node's Dispose throws.
            if (disposing)
            {
                try
                {
                    if (m_types != null)
                    {
                        foreach(var pair in m_types)
                        {
                            GroupNode groupNode = pair.Value;
                            if (groupNode != null)
                            {
                                groupNode.Dispose();
                            }
                        }
                        // Clearing the reference makes a second Dispose skip this map rather than
                        // dispose its nodes again.
                        m_types = null;
                    }
                    if (m_families != null)
                    {
                        foreach (var pair in m_families)
                        {
                            GroupNode groupNode = pair.Value;
                            if (groupNode != null)
                            {
                                groupNode.Dispose();
                            }
                        }
                        m_families = null;
                    }
                    if (m_categories != null)
                    {
                        foreach (var pair in m_categories)
                        {
                            GroupNode groupNode = pair.Value;
                            if (groupNode != null)
                            {
                                groupNode.Dispose();
                            }
                        }
                        m_categories = null;
                    }
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    if (m_types != null)
                    {
                        foreach (var pair in m_types)
                        {
                            GroupNode groupNode = pair.Value;
                            if (groupNode != null)
                            {
                                groupNode.Dispose();
                            }
                        }
                        m_types = null;
                    }
                    if (m_families != null)
                    {
                        foreach (var pair in m_families)
                        {
                            GroupNode groupNode = pair.Value;
                            if (groupNode != null)
                            {
                                groupNode.Dispose();
                            }
                        }
                        m_families = null;
                    }
                    if (m_categories != null)
                    {
                        foreach (var pair in m_categories)
                        {
                            GroupNode groupNode = pair.Value;
                            if (groupNode != null)
                            {
                                groupNode.Dispose();
                            }
                        }
                        m_categories = null;
                    }
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
