/*
 * Adds a ribbon button that opens one modeless selector window and, when GP_REVIT_VERIFY_DIRECTORY
 * is set, a verification button plus a single integration check at idle time. Command keeps at
 * most one live window in a static field. It links that window to a SelectorHandler through an
 * ExternalEvent, so the window's requests run later inside Revit's API context. Execute reads the
 * handler's public fields (Action, FamilyPath, TargetUniqueId, Selection, Product, Connection,
 * Cancellation) as its request. It then either re-reads the selected element or places or updates
 * a family instance, and reports back through the window.
 */
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalroRo.RevitSelector;

public sealed class App : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        var panel = application.CreateRibbonPanel("GP Technics");
        // The button runs Command from this same assembly file, so the type name must stay fully
        // qualified for Revit to resolve it.
        var button = (PushButton)panel.AddItem(new PushButtonData("GPSelector", "Selecteer\nbatterij",
            Assembly.GetExecutingAssembly().Location, typeof(Command).FullName!));
        button.ToolTip = "Selecteer en bereken een naverwarmer, nakoeler of changeover batterij.";
        button.Image = Branding.RibbonImage("gp-logo-16.png");
        button.LargeImage = Branding.RibbonImage("gp-logo-32.png");

        // The verification button and the startup check exist only when this variable holds a
        // non-empty directory path.
        var verification = Environment.GetEnvironmentVariable("GP_REVIT_VERIFY_DIRECTORY");
        if (!string.IsNullOrEmpty(verification))
        {
            panel.AddItem(new PushButtonData("GPVerify", "Controleer\nintegratie",
                Assembly.GetExecutingAssembly().Location, typeof(VerificationCommand).FullName!));
            // The delegate is declared as null first so the lambda can unsubscribe itself;
            // removing it before doing any work makes the check run on the first Idling event
            // only.
            EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs>? once = null;
            once = (sender, _) =>
            {
                application.Idling -= once;
                IntegrationVerifier.Run((UIApplication)sender, verification);
                // The report file is expected in the same directory after IntegrationVerifier.Run.
                // The live review opens only when its root "passed" property is true, and a
                // missing file or property throws inside the Idling handler.
                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(
                    verification, "revit-integration-report.json")));
                if (document.RootElement.GetProperty("passed").GetBoolean())
                    FreshReleaseVerifier.ShowLiveReview((UIApplication)sender, verification);
            };
            application.Idling += once;
        }
        return Result.Succeeded;
    }
    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
}

[Transaction(TransactionMode.Manual)]
public sealed class VerificationCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var directory = Environment.GetEnvironmentVariable("GP_REVIT_VERIFY_DIRECTORY");
        // Without the variable, the command does nothing and returns Cancelled.
        if (string.IsNullOrEmpty(directory)) return Result.Cancelled;
        IntegrationVerifier.Run(data.Application, directory);
        return Result.Succeeded;
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class Command : IExternalCommand
{
    /// <summary>
    /// This window is shared across command runs. If it is still alive, it is brought to the front
    /// instead of opening a second one.
    /// </summary>
    private static SelectorWindow? current;
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        if (current is { IsDisposed: false })
        {
            current.Activate();
            return Result.Succeeded;
        }
        var uiApp = data.Application;
        var document = uiApp.ActiveUIDocument?.Document;
        if (document == null || document.IsFamilyDocument)
        {
            TaskDialog.Show("GP Technics", "Open een Revit-project om een kanaalbatterij te selecteren.");
            return Result.Cancelled;
        }
        try
        {
            // The handler is tied to this document. Later Execute calls refuse to act while
            // another project is active.
            var handler = new SelectorHandler(document);
            var externalEvent = ExternalEvent.Create(handler);
            current = new SelectorWindow(handler, externalEvent, Settings.Load());
            handler.Window = current;
            // Only the first selected element is read, or null when nothing is selected.
            var selected = uiApp.ActiveUIDocument!.Selection.GetElementIds().Select(document.GetElement).FirstOrDefault();
            current.ReadElement(selected);
            current.Show(new WindowOwner(uiApp.MainWindowHandle));
            return Result.Succeeded;
        }
        catch (Exception error)
        {
            // A window that failed to read or show is dropped, so the next run opens a new one.
            current?.Dispose();
            current = null;
            message = error.Message;
            return Result.Failed;
        }
    }
}

/// <summary>
/// Wraps Revit's raw main-window handle as a WinForms owner, so the selector window stays owned by
/// Revit.
/// </summary>
public sealed class WindowOwner(nint h) : System.Windows.Forms.IWin32Window { public nint Handle { get; } = h; }

public sealed class SelectorHandler(Document doc) : IExternalEventHandler
{
    private readonly Document document = doc;
    public SelectorWindow? Window;
    public string? Action, FamilyPath, TargetUniqueId;
    public System.Text.Json.JsonElement Selection, Product, Connection;
    public CancellationToken Cancellation;
    public string GetName() => "GP Technics selectie toepassen";
    public void Execute(UIApplication ui)
    {
        // This returns before the try block, so the finally step (clearing Action and busy state)
        // does not run when the window is gone.
        if (Window == null || Window.IsDisposed) return;
        try
        {
            Cancellation.ThrowIfCancellationRequested();
            if (!document.IsValidObject || ui.ActiveUIDocument == null || !ui.ActiveUIDocument.Document.Equals(document))
                throw new InvalidOperationException("Activeer het project waarin de selectie is gestart.");
            var selected = ui.ActiveUIDocument.Selection.GetElementIds().Select(document.GetElement).FirstOrDefault();
            // A "read" request only refreshes the window from the current selection and changes
            // nothing in the model.
            if (Action == "read")
            {
                Window.ReadElement(selected);
                return;
            }
            FamilyInstance? current = null;
            // When TargetUniqueId is set, that instance is updated and must still exist and be the
            // selected element. Without it a new unit is placed, so nothing may be selected.
            if (TargetUniqueId != null)
            {
                current = document.GetElement(TargetUniqueId) as FamilyInstance;
                if (current == null || selected?.UniqueId != TargetUniqueId)
                    throw new InvalidOperationException("Selecteer opnieuw de batterij waarvan u de condities hebt ingelezen.");
            }
            else if (selected != null)
                throw new InvalidOperationException("Deselecteer het kanaal of de batterij om een nieuwe unit te plaatsen.");
            // The family is checked before the user is asked for a point, so a bad family fails
            // without a pointless pick.
            RevitWriter.VerifyFamilyForPlacement(document, Product, FamilyPath!);
            XYZ? point = null;
            Level? level = null;
            if (current == null)
            {
                Window.SetStatus("Model gecontroleerd. Kies het invoegpunt in Revit; druk Esc om te annuleren.");
                // Pressing Esc makes PickPoint throw Revit's OperationCanceledException, which is
                // reported as a cancelled placement.
                point = ui.ActiveUIDocument.Selection.PickPoint("Kies het invoegpunt van de GP Technics batterij");
                // If the active view has no level, the level nearest the picked Z is used. For
                // example, Z 3.2 with levels at 0 and 3.0 picks 3.0. The result stays null when
                // the project has no levels.
                level = document.ActiveView.GenLevel ?? new FilteredElementCollector(document).OfClass(typeof(Level))
                    .Cast<Level>().OrderBy(l => Math.Abs(l.Elevation - point.Z)).FirstOrDefault();
            }
            // Cancellation is checked again because the request may have been cancelled while the
            // user was picking.
            Cancellation.ThrowIfCancellationRequested();
            var instance = RevitWriter.Apply(document, Selection, Product, FamilyPath!, current, point, level, Cancellation, Connection);
            ui.ActiveUIDocument.Selection.SetElementIds(new[] { instance.Id });
            // The new or updated instance becomes the target, so the next apply updates it instead
            // of placing another unit.
            TargetUniqueId = instance.UniqueId;
            Window.Applied(instance);
            Window.SetStatus("Selectie toegepast: " + ApiClient.Text(Product, "product_code"));
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Window.SetStatus("Plaatsen geannuleerd."); }
        catch (OperationCanceledException) { Window.SetStatus("Wijziging geannuleerd; model niet gewijzigd."); }
        catch (Exception error) { Window.SetStatus(error.Message); }
        finally { Action = null; Window.SetBusy(false); }
    }
}
