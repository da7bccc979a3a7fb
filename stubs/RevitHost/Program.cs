// Stand-in for the Revit 2027 host program, which cannot be had here. It plays Revit's part and no
// more: it loads the add-ins of ApplicationData/Autodesk/Revit/Addins/2027/*.addin and calls their
// OnStartup, shows their ribbon buttons and the open project's ducts and units to select, runs a
// button's command, raises Idling, runs external events in its UI loop, asks for a point when an
// add-in picks one (Esc cancels) and shows task dialogs.
//   mono Revit.exe [PROJECT.rvt]     (without a file: a new, empty project)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        var ui = new UIApplication(new RevitApplication());
        if (args.Length > 0) ui.OpenAndActivateDocument(args[0]);
        else ui.Activate(ui.Application.NewProjectDocument(UnitSystem.Metric));
        Application.Run(new HostWindow(ui));
    }
}

sealed class HostWindow : Form
{
    readonly UIApplication ui;
    readonly UIControlledApplication controlled = new();
    readonly ListView elements = new() { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true, HideSelection = false };
    readonly FlowLayoutPanel ribbon = new() { Dock = DockStyle.Top, Height = 96 };
    readonly Label status = new() { Dock = DockStyle.Bottom, Height = 24 };
    bool syncing;
    Document shown;

    public HostWindow(UIApplication ui)
    {
        this.ui = ui;
        Text = "Revit 2027 (stand-in)";
        Width = 1000; Height = 600;
        elements.Columns.Add("Id", 70); elements.Columns.Add("Categorie", 160); elements.Columns.Add("Naam", 260); elements.Columns.Add("Gegevens", 480);
        Controls.Add(elements); Controls.Add(ribbon); Controls.Add(status);
        ui.MainWindowHandle = Handle;
        ExternalEvent.Dispatcher = e => BeginInvoke(new Action(() => { e.Run(ui); ShowElements(); }));
        Autodesk.Revit.UI.Selection.Selection.PointPicker = PickPoint;
        TaskDialog.Presenter = (caption, text) => MessageBox.Show(this, text, caption);
        elements.SelectedIndexChanged += (_, _) =>
        {
            if (!syncing) ui.ActiveUIDocument.Selection.SetElementIds(elements.SelectedItems.Cast<ListViewItem>().Select(i => (ElementId)i.Tag).ToList());
        };
        LoadAddins();
        Application.Idle += (_, _) =>
        {
            // Revit reports an add-in's failure in an event handler instead of closing.
            try { controlled.RaiseIdling(ui); }
            catch (Exception error) { MessageBox.Show(this, error.ToString(), "Fout in add-in"); }
            // An add-in may open and activate another project.
            if (ui.ActiveUIDocument?.Document != shown) ShowElements();
        };
        ShowElements();
    }

    void LoadAddins()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", "2027");
        // This stub loads only manifest entries of Type Application. Revit also reads entries of
        // Type Command and lists them under External Tools.
        foreach (var manifest in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.addin") : new string[0])
            foreach (var addin in XDocument.Load(manifest).Descendants("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
            {
                try
                {
                    var application = (IExternalApplication)Assembly.LoadFrom((string)addin.Element("Assembly")).CreateInstance((string)addin.Element("FullClassName"));
                    if (application.OnStartup(controlled) != Result.Succeeded) status.Text = "Add-in niet gestart: " + (string)addin.Element("Name");
                }
                catch (Exception error) { status.Text = "Add-in " + (string)addin.Element("Name") + " niet geladen: " + error.Message; }
            }
        foreach (var panel in controlled.Panels)
        {
            var group = new GroupBox { Text = panel.Name, Width = 20 + 118 * panel.Items.Count, Height = 90 };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            foreach (var item in panel.Items.OfType<PushButton>())
            {
                var button = new Button { Text = item.ItemText, Image = item.LargeImage, TextImageRelation = TextImageRelation.ImageAboveText, Width = 110, Height = 62 };
                new ToolTip().SetToolTip(button, item.ToolTip);
                button.Click += (_, _) => Run(item.Data);
                buttons.Controls.Add(button);
            }
            group.Controls.Add(buttons);
            ribbon.Controls.Add(group);
        }
    }

    void Run(PushButtonData data)
    {
        string message = "";
        try
        {
            // This stub does not read the class's Transaction attribute. Revit requires that
            // attribute on a command class and runs the command in the mode it names.
            var command = (IExternalCommand)Assembly.LoadFrom(data.AssemblyName).CreateInstance(data.ClassName);
            if (command.Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet()) == Result.Failed) MessageBox.Show(this, message, data.Text.Replace('\n', ' '));
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, data.Text.Replace('\n', ' ')); }
        ShowElements();
    }

    /// <summary>The ducts and family instances of the active project, with the add-in's selection shown.</summary>
    void ShowElements()
    {
        syncing = true;
        elements.Items.Clear();
        var document = shown = ui.ActiveUIDocument?.Document;
        var selected = ui.ActiveUIDocument?.Selection.GetElementIds() ?? new List<ElementId>();
        foreach (var e in document == null ? Enumerable.Empty<Element>() : new FilteredElementCollector(document).Where(x => x is Duct || x is FamilyInstance))
        {
            var item = new ListViewItem(new[] { e.Id.ToString(), e.Category?.Name ?? "", e.Name, Describe(e) }) { Tag = e.Id };
            elements.Items.Add(item);
            item.Selected = selected.Contains(e.Id);
        }
        syncing = false;
        status.Text = document == null ? "Geen project geopend." : document.PathName is { Length: > 0 } path ? path : "Nieuw project";
    }

    static string Describe(Element e)
    {
        string Mm(Parameter p) => UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters).ToString("0");
        if (e is Duct)
        {
            var size = e.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) is Parameter d ? "Ø " + Mm(d) + " mm"
                : Mm(e.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)) + " × " + Mm(e.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)) + " mm";
            var flow = e.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
            return size + (flow != null && flow.HasValue ? " · " + UnitUtils.ConvertFromInternalUnits(flow.AsDouble(), UnitTypeId.CubicMetersPerHour).ToString("0") + " m³/h" : "");
        }
        var unit = (FamilyInstance)e;
        var point = ((LocationPoint)unit.Location).Point;
        return unit.Symbol.Family.Name + " · type " + unit.Symbol.Name + " · punt " + (point.X * 304.8).ToString("0") + ", " + (point.Y * 304.8).ToString("0") + ", " + (point.Z * 304.8).ToString("0") + " mm";
    }

    /// <summary>Asks for a point in millimetres; Esc or Annuleren returns null, which cancels the pick.</summary>
    XYZ PickPoint(string prompt)
    {
        // Revit takes the point from a click on the work plane of the active view. Here the
        // coordinates are typed in millimetres and divided by 304.8 to give feet.
        using var dialog = new Form { Text = "Punt kiezen", Width = 420, Height = 200, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent };
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        layout.Controls.Add(new Label { Text = prompt + " (mm)", Width = 380 });
        var axes = new[] { "X", "Y", "Z" }.Select(a => new NumericUpDown { Minimum = -1000000, Maximum = 1000000, Width = 110 }).ToArray();
        layout.Controls.AddRange(axes);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Annuleren", DialogResult = DialogResult.Cancel };
        layout.Controls.Add(ok); layout.Controls.Add(cancel);
        dialog.Controls.Add(layout); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        return dialog.ShowDialog(this) == DialogResult.OK ? new XYZ((double)axes[0].Value / 304.8, (double)axes[1].Value / 304.8, (double)axes[2].Value / 304.8) : null;
    }
}
