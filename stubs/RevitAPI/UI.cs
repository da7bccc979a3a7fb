// Stand-in for the Revit 2027 API, namespaces Autodesk.Revit.UI, .UI.Events and .UI.Selection:
// only the members the add-in calls. WPF does not exist under Mono, so ribbon images are
// System.Drawing images. Members that need the host program throw NotSupportedException.
using System;
using System.Collections.Generic;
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
        public ApplicationServices.Application Application { get; protected set; }
        public UIDocument ActiveUIDocument { get; protected set; }
        public IntPtr MainWindowHandle { get; protected set; }
        public UIDocument OpenAndActivateDocument(string path) => throw Unfinished.Member("UIApplication.OpenAndActivateDocument");
    }
    public class UIDocument
    {
        public Document Document { get; protected set; }
        public Selection.Selection Selection { get; protected set; }
    }
    public class ExternalCommandData { public UIApplication Application { get; set; } }
    public class ExternalEvent : IDisposable
    {
        ExternalEvent(IExternalEventHandler handler) { Handler = handler; }
        public IExternalEventHandler Handler { get; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);
        public ExternalEventRequest Raise() => throw Unfinished.Member("ExternalEvent.Raise");
        public void Dispose() { }
    }
    public static class TaskDialog { public static void Show(string title, string mainInstruction) => throw Unfinished.Member("TaskDialog.Show"); }
}
namespace Autodesk.Revit.UI.Events { public class IdlingEventArgs : EventArgs { } }
namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        public ICollection<ElementId> GetElementIds() => throw Unfinished.Member("Selection.GetElementIds");
        public void SetElementIds(ICollection<ElementId> ids) => throw Unfinished.Member("Selection.SetElementIds");
        public XYZ PickPoint(string prompt) => throw Unfinished.Member("Selection.PickPoint");
    }
}
