/*
 * Drives the integration verifier twice over a temporary copy of the examples and the prepared
 * family files. The first run uses the examples' saved responses. Before the second run every
 * response is regenerated from a running ApiServer, and environment switches are set so the
 * verifier uses server selections and prepared families. Each run overwrites the reports in the
 * verification folder, which the test reads back. A final step shows the live review in a
 * SelectorWindow and checks the report written when that window closes.
 */
using System.Text.Json;
using Autodesk.Revit.UI;
using CalroRo.RevitSelector;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

public class IntegrationTests
{
    static JsonElement Report(string directory, string file) => JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, file))).RootElement;

    [Fact]
    public void TheIntegrationVerifierPassesWithExamplesAndThenWithFreshServerSelections()
    {
        var root = Path.Combine(Path.GetTempPath(), "calroro-verify-" + Guid.NewGuid().ToString("N"));
        var verification = Path.Combine(root, "verification");
        Directory.CreateDirectory(Path.Combine(root, "examples"));
        Directory.CreateDirectory(Path.Combine(root, "families"));
        foreach (var file in Directory.GetFiles(Path.Combine(Paths.Addin, "examples"))) File.Copy(file, Path.Combine(root, "examples", Path.GetFileName(file)));
        foreach (var file in Directory.GetFiles(Path.Combine(Paths.Root, "stubs", "SelectorApi", "families"))) File.Copy(file, Path.Combine(root, "families", Path.GetFileName(file)));
        var ui = new UIApplication(new RevitApplication());

        IntegrationVerifier.Run(ui, verification);
        var report = Report(verification, "revit-integration-report.json");
        Assert.True(report.GetProperty("passed").GetBoolean(), report.ToString());
        Assert.Equal(11, report.GetProperty("placed_units").GetInt32());

        // The prepared families are served, and the examples' responses come fresh from the server.
        using var server = new ApiServer(Path.Combine(root, "families"));
        using var api = server.Client();
        foreach (var request in Directory.GetFiles(Path.Combine(root, "examples"), "*-request.json"))
        {
            // A new GUID per request gives each call its own retry key, so every response is a
            // newly computed selection rather than a replay.
            var selection = api.CalculateAsync(JsonDocument.Parse(File.ReadAllText(request)).RootElement, Guid.NewGuid(), CancellationToken.None).Result;
            // Writing beside the request replaces the copied example response with the same stem.
            File.WriteAllText(request.Replace("-request.json", "-response.json"), selection.GetRawText());
        }
        Environment.SetEnvironmentVariable("GP_REVIT_USE_SERVER_SELECTIONS", "1");
        Environment.SetEnvironmentVariable("GP_REVIT_USE_PREPARED_FAMILIES", "1");
        // The finally clears both switches even when Run throws, so later tests in the same
        // process do not inherit them.
        try { IntegrationVerifier.Run(ui, verification); }
        finally
        {
            Environment.SetEnvironmentVariable("GP_REVIT_USE_SERVER_SELECTIONS", null);
            Environment.SetEnvironmentVariable("GP_REVIT_USE_PREPARED_FAMILIES", null);
        }
        report = Report(verification, "revit-integration-report.json");
        Assert.True(report.GetProperty("passed").GetBoolean(), report.ToString());
        Assert.True(report.GetProperty("fresh_release").GetBoolean());
        Assert.True(Report(verification, "warning-controls-report.json").GetProperty("passed").GetBoolean());
        Assert.Equal(16, Report(verification, "air-network-report.json").GetProperty("units").GetInt32());

        // The live review opens the saved demo project's ACK unit in the selector window; closing it
        // reports that the unit's snapshot stayed as it was.
        using var host = new System.Windows.Forms.Form();
        // A real Form handle is set as the main window handle before the live review opens its
        // window.
        ui.MainWindowHandle = host.Handle;
        Environment.SetEnvironmentVariable("GP_REVIT_SHOW_LIVE_REVIEW", "1");
        try { FreshReleaseVerifier.ShowLiveReview(ui, verification); }
        finally { Environment.SetEnvironmentVariable("GP_REVIT_SHOW_LIVE_REVIEW", null); }
        // Last() picks the most recently opened selector window if earlier ones are still listed
        // in OpenForms.
        System.Windows.Forms.Application.OpenForms.OfType<SelectorWindow>().Last().Close();
        Assert.True(Report(verification, "ui-cancel-preservation-report.json").GetProperty("passed").GetBoolean());
    }
}
