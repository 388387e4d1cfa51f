/*
 * Entries are made by BuildStairMappings and read by WalkElements. WalkElements puts an element
 * under Owner's node only when ShouldBeParentedTo is true.
 */
using System;

namespace NavisWorks23
{
    // Records the group that owns an element and whether the element is parented to it
    internal class OwnerState : IDisposable
    {
        private GroupTree m_owner;
        private bool m_parent_to_owner;

        public OwnerState(GroupTree owner, bool parentTo)
        {
            m_owner = owner;
            m_parent_to_owner = parentTo;
        }

        public GroupTree Owner()
        {
            return m_owner;
        }

        public bool ShouldBeParentedTo()
        {
            return m_parent_to_owner;
        }

        #region Disposable Code
        /// <summary>
        /// Does nothing, so the owning GroupTree is not disposed here; the exporter's group list
        /// releases it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion // Disposable Code
    }
}
