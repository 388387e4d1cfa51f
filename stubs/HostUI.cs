// Stand-in for the host CAD application's user-interface API (Autodesk.Revit.UI, .UI.Events and
// .Attributes), which cannot be had here. Posted commands raise their binding at once, and a
// raised external event runs its handler at once, one at a time, with the host's UIApplication.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode is dropped here, while the host reads it to decide whether the command may open
        /// transactions.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ExecutedEventArgs : EventArgs { }

    public class CanExecuteEventArgs : EventArgs
    {
        public bool CanExecute { get; set; }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.UI.Events;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum ExternalEventRequest { Accepted, Denied }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class Selection
    {
        private ICollection<ElementId> m_ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(m_ids);
        public void SetElementIds(ICollection<ElementId> elementIds) { m_ids = new List<ElementId>(elementIds); }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public View ActiveView { get; set; }
        public Selection Selection { get; } = new Selection();

        // The stand-in draws nothing: it only checks that the element is there to be shown.
        public void ShowElements(ElementId elementId)
        {
            if (Document.GetElement(elementId) == null)
                throw new ArgumentException("No element " + elementId + " to show.");
        }
    }

    public class RevitCommandId
    {
        private static readonly Dictionary<string, RevitCommandId> s_ids = new Dictionary<string, RevitCommandId>();
        private RevitCommandId(string name) { Name = name; }
        public string Name { get; }

        public static RevitCommandId LookupCommandId(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out RevitCommandId id))
                    s_ids[name] = id = new RevitCommandId(name);
                return id;
            }
        }
    }

    public class AddInCommandBinding
    {
        public event EventHandler<ExecutedEventArgs> Executed;
        public event EventHandler<CanExecuteEventArgs> CanExecute;

        internal void Raise(UIApplication sender)
        {
            var canExecute = new CanExecuteEventArgs();
            CanExecute?.Invoke(sender, canExecute);
            if (canExecute.CanExecute)
                Executed?.Invoke(sender, new ExecutedEventArgs());
        }
    }

    public class UIApplication
    {
        internal static UIApplication s_host;
        internal readonly Dictionary<RevitCommandId, AddInCommandBinding> m_bindings = new Dictionary<RevitCommandId, AddInCommandBinding>();

        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
            s_host = this;
        }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }

        // A command the add-in has not bound is the host's own, which the stand-in does not have.
        public void PostCommand(RevitCommandId commandId)
        {
            if (m_bindings.TryGetValue(commandId, out AddInCommandBinding binding))
                binding.Raise(this);
        }
    }

    public class UIControlledApplication
    {
        private readonly UIApplication m_application;
        public UIControlledApplication(UIApplication application) { m_application = application; }

        public AddInCommandBinding CreateAddInCommandBinding(RevitCommandId commandId)
        {
            if (m_application.m_bindings.ContainsKey(commandId))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The command is bound already.");
            return m_application.m_bindings[commandId] = new AddInCommandBinding();
        }
    }

    public class ExternalEvent : IDisposable
    {
        private static readonly object s_running = new object();
        private IExternalEventHandler m_handler;

        private ExternalEvent(IExternalEventHandler handler) { m_handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        /// <summary>
        /// The handler runs before Raise returns, whereas the host only queues the request and
        /// calls the handler later, once it is idle.
        /// </summary>
        public ExternalEventRequest Raise()
        {
            lock (s_running)
            {
                if (m_handler == null) return ExternalEventRequest.Denied;
                m_handler.Execute(UIApplication.s_host);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (s_running) m_handler = null;
        }
    }
}
