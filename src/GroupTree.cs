using System;

namespace NavisWorks23
{
    using Autodesk.Revit.DB;

    public enum GroupTreeType
    {
        kGroupTreeTypeLayer,
        kGroupTreeTypeGroup
    }

    // Wraps one group of the scene writer
    public class GroupNode : IDisposable
    {
        private long m_handle;

        public GroupNode(string name, bool layer)
        {
            m_handle = Module1.LiNwcGroupCreate();
            Module1.LiNwcNodeSetName(m_handle, name ?? "");
            Module1.LiNwcGroupSetLayer(m_handle, layer);
        }

        internal long Handle()
        {
            return m_handle;
        }

        // The writer's group keeps the child, so the child's wrapper may be disposed afterwards.
        public void AddNode(GroupNode child)
        {
            Module1.LiNwcGroupAddNode(m_handle, child.m_handle);
        }

        public unsafe void AddAttribute(LcNwcPropertyAttribute* attribute)
        {
            Module1.LiNwcNodeAddAttribute(m_handle, attribute->handle);
        }

        #region Disposable Code
        protected virtual void Dispose(bool disposing)
        {
            if (m_handle != 0)
            {
                Module1.LiNwcNodeDestroy(m_handle);
                m_handle = 0;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion // Disposable Code
    }

    // The group made for one host element: a level's layer, a stair or a link
    public class GroupTree : IDisposable
    {
        private GroupNode m_node;

        /// <summary>
        /// Elements that stand on no level share a layer made with a null element.
        /// </summary>
        public GroupTree(Element element, GroupTreeType type)
        {
            m_node = new GroupNode(element != null ? element.Name : "No Level", type == GroupTreeType.kGroupTreeTypeLayer);
        }

        ~GroupTree()
        {
            Dispose(false);
        }

        public GroupNode Node()
        {
            return m_node;
        }

        #region Disposable Code
        protected virtual void Dispose(bool disposing)
        {
            if (m_node != null)
            {
                m_node.Dispose();
                m_node = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion // Disposable Code
    }
}
