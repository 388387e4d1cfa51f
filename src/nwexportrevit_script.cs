/*
 * Connects a host application's external-command interface to an export routine and shows that
 * export's progress. The two command classes each create an LcRevitUIExport for a single call and
 * dispose it right after. Only the batch entry passes a target file name. Their Dispose calls
 * LiNwcApiTerminate when LcAdaptationGlobals.yr is set. RevitExportProgress either builds a small
 * modeless dialog from wrapper classes that move updates onto the control's thread, or, without a
 * GUI, keeps a plain keep-going flag that callers read through GetKeepGoing. The ModuleLoading
 * types carry module-load failures and run registered handlers when the application domain unloads
 * or the process exits.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;
using System.Windows.Forms;

namespace NavisWorks23
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class LcRevitExportCommand : Autodesk.Revit.UI.IExternalCommand, IDisposable
    {
        public virtual Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // The using block disposes the export helper as soon as Execute returns or throws;
            // this entry passes null where BatchExecute passes a file name.
            using (LcRevitUIExport revitUIExport = new LcRevitUIExport())
            {
                return revitUIExport.Execute(commandData.Application, ref message, elements, null);
            }
        }

        /// <summary>
        /// Static batch entry, identical to Execute except that the caller's file name is forwarded
        /// as the last argument.
        /// </summary>
        public static Autodesk.Revit.UI.Result BatchExecute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements, string filename)
        {
            using (LcRevitUIExport revitUIExport = new LcRevitUIExport())
            {
                return revitUIExport.Execute(commandData.Application, ref message, elements, filename);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // LiNwcApiTerminate runs only while LcAdaptationGlobals.yr is true; with disposing
                // false nothing is released.
                if (LcAdaptationGlobals.yr)
                    LcAdaptationGlobals.LiNwcApiTerminate();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public partial class LcActivateSwitchBack : Autodesk.Revit.UI.IExternalCommand, IDisposable
    {
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // ari is called on every disposing path, before the yr check that guards
                // LiNwcApiTerminate and whatever that check returns.
                LcAdaptationGlobals.ari();
                if (LcAdaptationGlobals.yr)
                    LcAdaptationGlobals.LiNwcApiTerminate();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class LcSwitchBackHandler : Autodesk.Revit.UI.IExternalEventHandler, IDisposable
    {
        /// <summary>
        /// Called by the host when the external event tied to this handler is raised; the UI
        /// application is handed straight to LcAdaptationGlobals.arg.
        /// </summary>
        public virtual void Execute(Autodesk.Revit.UI.UIApplication uiApp)
        {
            LcAdaptationGlobals.arg(uiApp);
        }

        public virtual string GetName()
        {
            return "Navisworks SwitchBack " + 0x7EA;
        }

        /// <summary>
        /// The handler holds no resources, so both dispose paths do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class RevitExportProgress : RevitProgress, IDisposable
    {
        private ProgressForm m_status_form;

        private System.Windows.Forms.Label m_filename_label;

        private ProgressLabel m_status;

        private StautsProgressBar m_progressbar;

        private System.Windows.Forms.Button m_cancelbutton;

        /// <summary>
        /// Fixed at construction; it picks between the dialog's flag and m_serverGoing for every
        /// keep-going read and write.
        /// </summary>
        private bool m_guiAvailable;

        /// <summary>
        /// Keep-going flag used only without a GUI; it starts true, so work continues until
        /// SetKeepGoing(false).
        /// </summary>
        private bool m_serverGoing;

        /// <summary>
        /// With a GUI the dialog is built and shown on the calling thread, which then runs it with
        /// RunStatusForm. Without one, the keep-going flag is kept here.
        /// </summary>
        public RevitExportProgress(string filename, bool guiAvailable)
        {
            m_guiAvailable = guiAvailable;
            if (!guiAvailable)
            {
                m_serverGoing = true;
                return;
            }
            m_status_form = new ProgressForm();
            m_filename_label = new System.Windows.Forms.Label();
            m_filename_label.Text = filename;
            // Layout: each row starts at x=12 and is 360 wide, at y=12, 40 and 68; the 75-wide
            // button at x=297 ends at 372, which lines up with the rows' right edge of 12+360
            // inside the 384-wide client area.
            m_filename_label.SetBounds(12, 12, 360, 20);
            m_status = new ProgressLabel();
            m_status.Label().SetBounds(12, 40, 360, 20);
            m_progressbar = new StautsProgressBar();
            m_progressbar.Bar().SetBounds(12, 68, 360, 20);
            m_cancelbutton = new System.Windows.Forms.Button();
            m_cancelbutton.Text = "Cancel";
            m_cancelbutton.SetBounds(297, 100, 75, 25);
            m_cancelbutton.Click += CancelPressed;
            Form dialog = m_status_form.Dialog();
            dialog.ClientSize = new System.Drawing.Size(384, 137);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.Controls.AddRange(new Control[] { m_filename_label, m_status.Label(), m_progressbar.Bar(), m_cancelbutton });
            SetProgressForm("Exporting " + System.IO.Path.GetFileName(filename));
            // Show is modeless and returns at once, so the dialog only responds while a message
            // loop such as RunStatusForm runs on this thread.
            dialog.Show();
        }

        private void DisposeStatusForm()
        {
            if (m_status_form != null)
                CloseStatusForm();
        }

        private void FinalizeStatusForm()
        {
            if (m_status_form != null)
                CloseStatusForm();
        }

        public override void SetProgressLabel(string str)
        {
            if (m_status != null && m_status_form != null)
            {
                m_status.SetText(str);
            }
        }

        public override void SetKeepGoing(bool going)
        {
            if (!m_guiAvailable)
                m_serverGoing = going;
            // In GUI mode only the dialog's flag changes; without a GUI m_status_form is null, so
            // only m_serverGoing changes.
            if (m_status_form != null)
                m_status_form.m_keep_going = going;
        }

        public override bool GetKeepGoing()
        {
            if (!m_guiAvailable)
                return m_serverGoing;
            // With a GUI, a missing form reads as stop.
            if (m_status_form == null)
                return false;
            return m_status_form.m_keep_going;
        }

        /// <summary>
        /// Sub-operation callbacks are accepted and ignored; only the percentage and the label text
        /// reach the dialog.
        /// </summary>
        public unsafe override void BeginSubOp(float percent, char* msg) { }

        // Runs the dialog's message loop on this thread until the dialog closes
        internal void RunStatusForm()
        {
            Application.Run(m_status_form.Dialog());
        }

        public override void SetPercentDone(int percent)
        {
            // The percent goes straight to ProgressBar.Value, whose default range is 0 to 100; a
            // value outside the bar's range throws ArgumentOutOfRangeException.
            SetProgressBar(percent);
        }

        public override void EndSubOp() { }

        private void SetProgressForm(string str)
        {
            if (m_status_form != null)
            {
                m_status_form.SetText(str);
            }
        }

        private void SetProgressBar(int ival)
        {
            if (m_progressbar != null && m_status_form != null)
            {
                m_progressbar.SetValue(ival);
            }
        }

        private void CancelPressed(object sender, EventArgs e)
        {
            // The export is told to stop only if atg returns true; otherwise the flag is set back
            // to true.
            m_status_form.m_keep_going = !LcAdaptationGlobals.atg();
        }

        private void CloseStatusForm()
        {
            if (m_status_form != null)
            {
                // Clearing the flag first is required, because ProgressForm.OnClosing cancels
                // every close while the flag is true and the dialog would otherwise stay open.
                m_status_form.m_keep_going = false;
                m_status_form.Close();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Either branch only closes the dialog through CloseStatusForm.
            if (disposing)
                DisposeStatusForm();
            else
                FinalizeStatusForm();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Wraps a ProgressBar so that SetValue can be called from any thread.
    /// </summary>
    internal class StautsProgressBar
    {
        private ProgressBar m_bar;

        // Constructor.
        public StautsProgressBar()
        {
            this.m_bar = new ProgressBar();
        }

        // Return our progress bar.
        public ProgressBar Bar()
        {
            return this.m_bar;
        }

        // Call to update value of progress bar.
        public void SetValue(int val)
        {
            // A control must be changed on the thread that created its handle; Invoke runs
            // SetValueDirect there and blocks until it finishes.
            if (this.m_bar.InvokeRequired)
            {
                var del = new SetValueDelegate(SetValueDirect);
                this.m_bar.Invoke(del, val);
            }
            else
            {
                this.m_bar.Value = val;
            }
        }

        private void SetValueDirect(int val)
        {
            this.m_bar.Value = val;
        }
    }

    internal class ProgressLabel
    {
        private System.Windows.Forms.Label m_label;

        // Constructor.
        public ProgressLabel()
        {
            this.m_label = new System.Windows.Forms.Label();
        }

        // Return our label.
        public System.Windows.Forms.Label Label()
        {
            return this.m_label;
        }

        // Call to set text of label.
        public void SetText(string str)
        {
            if (this.m_label.InvokeRequired)
            {
                var del = new SetTextDelegate(SetTextDirect);
                // The object array passes the string as the delegate's single argument.
                this.m_label.Invoke(del, new object[] { str });
            }
            else
            {
                this.m_label.Text = str;
            }
        }

        private void SetTextDirect(string str)
        {
            this.m_label.Text = str;
        }
    }

    internal class ProgressForm
    {
        /// <summary>
        /// Starts true; it is read by RevitExportProgress.GetKeepGoing and written by the cancel
        /// button, the close handler and CloseStatusForm.
        /// </summary>
        public bool m_keep_going;

        private Form m_form;

        // Constructor.
        public ProgressForm()
        {
            m_keep_going = true;
            this.m_form = new Form();
            // Closing is a cancelable event, so OnClosing can veto any close of the dialog.
            this.m_form.Closing += OnClosing;
        }

        public Form Dialog()
        {
            return this.m_form;
        }

        // Call to set text of dialog.
        public void SetText(string str)
        {
            if (this.m_form.InvokeRequired)
            {
                var del = new SetTextDelegate(SetTextDirect);
                m_form.Invoke(del, new object[] { str });
            }
            else
            {
                this.m_form.Text = str;
            }
        }

        // Call to close dialog.
        public void Close()
        {
            // Closing from a non-UI thread is marshalled through Invoke, as SetText does.
            if (this.m_form.InvokeRequired)
            {
                var del = new MethodInvoker(DoClose);
                m_form.Invoke(del, null);
            }
            else
            {
                this.m_form.Close();
            }
        }

        // If users presses X while things are happening tell the export to
        // stop. Note, sometimes we won't even get this if we're in some call
        // for a while.
        protected virtual void OnClosing(object sender, CancelEventArgs e)
        {
            // While the flag is true, the close is always cancelled and atg decides only whether
            // the flag drops to false. Once the flag is false, a later close goes through. For
            // example, CloseStatusForm clears the flag and then closes.
            if (m_keep_going)
            {
                bool interrupted = LcAdaptationGlobals.atg();
                if (interrupted)
                {
                    m_keep_going = false;
                }
                e.Cancel = true;
            }
        }

        private void SetTextDirect(string str)
        {
            this.m_form.Text = str;
        }

        private void DoClose()
        {
            this.m_form.Close();
        }
    }
}
namespace ModuleLoading
{
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// Serialization constructor used when the exception is deserialized.
        /// </summary>
        protected ModuleLoadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }

        /// <summary>
        /// Message text for a failure raised while handling an earlier module-load failure.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        protected ModuleLoadExceptionHandlerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
            // Restores the extra field that GetObjectData wrote under the same key.
            NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public Exception NestedException { get; set; }

        [SecurityCritical]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("NestedException", NestedException, typeof(Exception));
        }

        public override string ToString()
        {
            // Null message or exceptions become empty text, so all four slots of the format are
            // filled.
            return string.Format(formatString, GetType(),
                Message ?? string.Empty,
                InnerException != null ? InnerException.ToString() : string.Empty,
                NestedException != null ? NestedException.ToString() : string.Empty);
        }

        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
    }

    /// <summary>
    /// Stack of EventHandler delegates that run when the domain unloads or the process exits; the
    /// private constructor and static field give a single instance.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            var lockTaken = false;
            // Marks the following try as a constrained execution region, so its finally is
            // prepared ahead and the lock release can run under resource pressure.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // lockTaken tells the finally block whether the lock was actually taken, so
                // Exit is never called on a lock that was not acquired.
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the handler's code ahead of time so it can be invoked from the
                // constrained unload path without further compilation.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // The same handler is attached to both events, so if both are raised each registered
            // handler is called once per event.
            var eventHandler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += eventHandler;
            AppDomain.CurrentDomain.ProcessExit += eventHandler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            var lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // Enumerating a Stack yields the last pushed item first, so handlers run in the
                // reverse of their AddHandler order; the lock is held throughout, so AddHandler on
                // another thread waits until all have run.
                foreach (EventHandler eventHandler in this)
                {
                    eventHandler(source, arguments);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        /// <summary>
        /// Static lock shared by AddHandler and the unload path.
        /// </summary>
        private static object @lock = new object();

        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();
    }
}
