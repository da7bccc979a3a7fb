// Stand-in for the Revit 2027 API, namespaces Autodesk.Revit.UI, .UI.Events and .UI.Selection:
// only the members the add-in calls. WPF does not exist under Mono, so ribbon images are
// System.Drawing images. What needs Revit's window (picking a point, showing a dialog, running
// external events in the UI loop) goes through the static hooks that the host program (stubs/RevitHost)
// sets; without a host, a pick is cancelled, a dialog is written to standard error and an external
// event is denied.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }
    public interface IExternalApplication { Result OnStartup(UIControlledApplication application); Result OnShutdown(UIControlledApplication application); }
    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalEventHandler { void Execute(UIApplication app); string GetName(); }

    public class ButtonData { public string Name { get; } public string Text { get; } protected ButtonData(string name, string text) { Name = name; Text = text; } }
    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; } public string ClassName { get; }
    }
    public class RibbonItem { public string Name { get; internal set; } public string ItemText { get; internal set; } public string ToolTip { get; set; } }
    public class PushButton : RibbonItem
    {
        public PushButtonData Data { get; internal set; }
        public System.Drawing.Image Image { get; set; }
        public System.Drawing.Image LargeImage { get; set; }
    }
    public class RibbonPanel
    {
        public RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new();
        public RibbonItem AddItem(PushButtonData data) { var b = new PushButton { Name = data.Name, ItemText = data.Text, Data = data }; Items.Add(b); return b; }
    }
    public class UIControlledApplication
    {
        public List<RibbonPanel> Panels { get; } = new();
        public RibbonPanel CreateRibbonPanel(string name) { var p = new RibbonPanel(name); Panels.Add(p); return p; }
        public event EventHandler<Events.IdlingEventArgs> Idling;
        public void RaiseIdling(object sender) => Idling?.Invoke(sender, new Events.IdlingEventArgs());
    }
    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        /// <summary>Set by the host program to its main window.</summary>
        public IntPtr MainWindowHandle { get; set; }
        public UIDocument OpenAndActivateDocument(string path) => Activate(Application.OpenDocumentFile(path));
        /// <summary>Host hook: makes a document the active one.</summary>
        public UIDocument Activate(Document document) => ActiveUIDocument = document == null ? null : new UIDocument(document);
    }
    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new();
    }
    public class ExternalCommandData { public UIApplication Application { get; set; } }
    public class ExternalEvent : IDisposable
    {
        bool pending;
        ExternalEvent(IExternalEventHandler handler) { Handler = handler; }
        public IExternalEventHandler Handler { get; }
        /// <summary>Host hook: queues the event for the host's UI loop, which then calls Run.</summary>
        public static Action<ExternalEvent> Dispatcher { get; set; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);
        public ExternalEventRequest Raise()
        {
            if (Dispatcher == null) return ExternalEventRequest.Denied;
            if (pending) return ExternalEventRequest.Pending;
            pending = true;
            Dispatcher(this);
            return ExternalEventRequest.Accepted;
        }
        /// <summary>Host hook: runs the handler in the API context.</summary>
        public void Run(UIApplication application) { pending = false; Handler.Execute(application); }
        public void Dispose() { }
    }
    public enum TaskDialogResult { None, Ok, Cancel, Close }
    public static class TaskDialog
    {
        /// <summary>Host hook: shows a title and message.</summary>
        public static Action<string, string> Presenter { get; set; }
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            if (Presenter != null) Presenter(title, mainInstruction); else Console.Error.WriteLine(title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }
}
namespace Autodesk.Revit.UI.Events { public class IdlingEventArgs : EventArgs { } }
namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        readonly List<ElementId> ids = new();
        /// <summary>Host hook: asks the user for a point; null means the user pressed Esc.</summary>
        public static Func<string, XYZ> PointPicker { get; set; }
        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) { ids.Clear(); ids.AddRange(elementIds); }
        public XYZ PickPoint(string prompt) => PointPicker?.Invoke(prompt) ?? throw new Exceptions.OperationCanceledException("Het kiezen van een punt is geannuleerd.");
    }
}
