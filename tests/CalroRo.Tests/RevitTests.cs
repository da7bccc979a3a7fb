/*
 * Exercises the add-in against a Revit object model loaded from the stubs folder. StartupTests
 * covers the ribbon panel, the command without a project, opening and reusing one selector window,
 * and the private Design text. RevitWriterTests places units through Model, which pairs a new
 * imperial project with its own ApiClient. Select asks the server for a selection, picks the
 * result with the requested row count and downloads its family. Place passes all three to
 * RevitWriter.Apply. xUnit starts the shared ApiServer once for the class and disposes it
 * afterwards.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using CalroRo.RevitSelector;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

public class StartupTests
{
    [Fact]
    public void StartupAddsTheGpTechnicsPanelAndItsButton()
    {
        var application = new UIControlledApplication();
        // OnStartup must succeed and create exactly one panel; Assert.Single fails on zero or
        // several.
        Assert.Equal(Result.Succeeded, new App().OnStartup(application));
        var panel = Assert.Single(application.Panels);
        Assert.Equal("GP Technics", panel.Name);
        // The cast assumes the panel's first item is a PushButton, and its Data.ClassName must be
        // Command's full name.
        var button = (PushButton)panel.Items.First();
        Assert.Equal("Selecteer\nbatterij", button.ItemText);
        Assert.Equal(typeof(Command).FullName, button.Data.ClassName);
        Assert.NotNull(button.LargeImage);
    }

    [Fact]
    public void TheCommandRefusesWhenNoProjectIsOpen()
    {
        string message = null;
        var ui = new UIApplication(new RevitApplication());
        // With no document open the command must return Cancelled, not Failed.
        Assert.Equal(Result.Cancelled, new Command().Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet()));
    }

    /// <summary>The sample project open in the Revit stand-in, with a form as its main window.</summary>
    static UIApplication OpenSample(System.Windows.Forms.Form host)
    {
        var ui = new UIApplication(new RevitApplication());
        ui.MainWindowHandle = host.Handle;
        ui.OpenAndActivateDocument(Path.Combine(Paths.Root, "stubs", "RevitHost", "sample.rvt"));
        return ui;
    }

    static Result RunCommand(UIApplication ui, Element selected)
    {
        string message = null;
        // Each run replaces the current selection with just this element before a new Command
        // executes.
        ui.ActiveUIDocument.Selection.SetElementIds(new[] { selected.Id });
        return new Command().Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet());
    }

    [Fact]
    public void TheCommandOpensOneSelectorWindowWithTheSelectedDuctsSizeAndFlow()
    {
        using var host = new System.Windows.Forms.Form();
        var ui = OpenSample(host);
        // A duct is treated as round when it has a diameter parameter; rectangular ducts lack it.
        var round = new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(Duct)).First(d => d.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) != null);
        Assert.Equal(Result.Succeeded, RunCommand(ui, round));
        // Two runs against the same duct must still leave exactly one SelectorWindow open, so the
        // second run reuses the first window.
        Assert.Equal(Result.Succeeded, RunCommand(ui, round));
        var window = Assert.Single(System.Windows.Forms.Application.OpenForms.OfType<SelectorWindow>());
        // Reads the private NumericUpDown fields diameter and flow by reflection, so renaming
        // those fields breaks this test.
        decimal Field(string name) => ((System.Windows.Forms.NumericUpDown)typeof(SelectorWindow).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(window)).Value;
        // Rounding to 6 and 2 decimals lets values that differ only in later digits still equal
        // 315 and 800.
        Assert.Equal(315, Math.Round(Field("diameter"), 6));
        Assert.Equal(800, Math.Round(Field("flow"), 2));
        window.Close();
    }

    [Fact]
    public void AFailedReadOrAClosedWindowWithoutItsIconStillLetsTheCommandOpenTheWindow()
    {
        using var host = new System.Windows.Forms.Form();
        var ui = OpenSample(host);
        var document = ui.ActiveUIDocument.Document;
        var ducts = new FilteredElementCollector(document).OfClass(typeof(Duct)).ToList();
        // Rectangular means no diameter parameter; round is then simply any other duct in the
        // list.
        var rectangular = ducts.First(d => d.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) == null);
        var round = ducts.First(d => d != rectangular);
        // 300000 m3/h is converted to internal units and set on the rectangular duct in its own
        // committed transaction, and the command must then return Failed for that duct.
        using (var t = new Transaction(document, "debiet")) { t.Start(); rectangular.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM).Set(UnitUtils.ConvertToInternalUnits(300000, UnitTypeId.CubicMetersPerHour)); t.Commit(); }
        var icon = Branding.PathFor("gp-technics.ico");
        // The finally moves the icon back even if an assertion fails, so the missing-icon state
        // never outlives this test.
        File.Move(icon, icon + ".weg");
        try
        {
            // The failed run must leave no window behind, since the next successful run expects
            // exactly one visible window.
            Assert.Equal(Result.Failed, RunCommand(ui, rectangular));
            Assert.Equal(Result.Succeeded, RunCommand(ui, round));
            var window = Assert.Single(System.Windows.Forms.Application.OpenForms.OfType<SelectorWindow>());
            Assert.True(window.Visible);
            window.Close();
            // After Close, the command must open a new visible window rather than fail on the
            // closed one.
            Assert.Equal(Result.Succeeded, RunCommand(ui, round));
            var again = Assert.Single(System.Windows.Forms.Application.OpenForms.OfType<SelectorWindow>());
            Assert.True(again.Visible);
            again.Close();
        }
        finally { File.Move(icon + ".weg", icon); }
    }

    [Fact]
    public void TheReviewDescribesConditionsWithoutLimits()
    {
        // Design is a private static method that takes the request as a JsonElement and returns
        // the review text; it is reached by reflection.
        var design = typeof(SelectorWindow).GetMethod("Design", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        var cooler = System.Text.Json.Nodes.JsonNode.Parse(ApiServer.Request("cooler-rectangular-right").GetRawText()).AsObject();
        // Two ways of lacking limits are covered: the key removed from the top-level object, and a
        // nested heating limits set to JSON null; both must give the same dash line.
        cooler.Remove("limits");
        var changeover = System.Text.Json.Nodes.JsonNode.Parse(ApiServer.Request("changeover-round-left").GetRawText());
        changeover["duties"]["heating"]["limits"] = null;
        foreach (var inputs in new System.Text.Json.Nodes.JsonNode[] { cooler, changeover })
            Assert.Contains("Max. drukverlies: lucht —", (string)design.Invoke(null, new object[] { JsonDocument.Parse(inputs.ToJsonString()).RootElement }));
    }
}

/// <summary>A project in the Revit stand-in with selections made by the API stand-in.</summary>
public sealed class Model
{
    /// <summary>
    /// Each Model owns a new imperial project document, so tests that share the server never share
    /// a model.
    /// </summary>
    public readonly Document Document = new RevitApplication().NewProjectDocument(UnitSystem.Imperial);
    /// <summary>
    /// Level queries the document on every access and returns the first Level found; First throws
    /// if there is none.
    /// </summary>
    public Level Level => new FilteredElementCollector(Document).OfClass(typeof(Level)).Cast<Level>().First();
    readonly ApiClient api;
    /// <summary>
    /// Client() without a store gives this Model a fresh temporary connection folder.
    /// </summary>
    public Model(ApiServer server) { api = server.Client(); }

    public (JsonElement Selection, JsonElement Product, string Family) Select(string stem, int rows)
    {
        var selection = api.CalculateAsync(ApiServer.Request(stem), Guid.NewGuid(), CancellationToken.None).Result;
        // First throws unless some result has exactly the requested rows, so every InlineData row
        // count must occur in the server's answer.
        var product = selection.GetProperty("results").EnumerateArray().First(r => r.GetProperty("rows").GetInt32() == rows);
        // The family for the chosen product is downloaded, and the local file path is returned as
        // the third item.
        return (selection, product, api.DownloadFamilyAsync(product, CancellationToken.None).Result);
    }
    public FamilyInstance Place((JsonElement Selection, JsonElement Product, string Family) s, double x) =>
        RevitWriter.Apply(Document, s.Selection, s.Product, s.Family, null, new XYZ(x, 0, 0), Level);
    public static void ReadsBack(FamilyInstance unit, JsonElement product)
    {
        var mappings = product.GetProperty("bim").GetProperty("parameters").EnumerateArray().ToArray();
        foreach (var m in mappings)
            Assert.True(RevitWriter.Matches(RevitWriter.MappedParameter(unit, m, mappings) ?? RevitWriter.MappedParameter(unit.Symbol, m, mappings), m), ApiClient.Text(m, "name"));
    }
}

public class RevitWriterTests : IClassFixture<ApiServer>
{
    readonly ApiServer server;
    public RevitWriterTests(ApiServer server) { this.server = server; }

    [Theory]
    [InlineData("cooler-rectangular-right", 4)]
    [InlineData("heater-round-left", 2)]
    [InlineData("changeover-rectangular-right", 3)]
    public void ApplyPlacesAUnitWhoseWrittenParametersReadBack(string stem, int rows)
    {
        var model = new Model(server);
        var selection = model.Select(stem, rows);
        var unit = model.Place(selection, 0);
        Assert.True(RevitWriter.IsGpUnit(unit));
        Model.ReadsBack(unit, selection.Product);
        using var snapshot = JsonDocument.Parse(RevitWriter.ReadSnapshot(unit));
        // The snapshot stored on the unit is JSON that carries the selection_id of the applied
        // selection.
        Assert.Equal(ApiClient.Text(selection.Selection, "selection_id"), ApiClient.Text(snapshot.RootElement, "selection_id"));
        // Every placed unit is expected to expose four connectors, whichever family it comes from.
        Assert.Equal(4, unit.MEPModel.ConnectorManager.Connectors.Size);
    }

    [Fact]
    public void AMappingWithoutTextIsWrittenEmptyAndReadsBack()
    {
        var model = new Model(server);
        var s = model.Select("heater-round-left", 2);
        var product = System.Text.Json.Nodes.JsonNode.Parse(s.Product.GetRawText());
        // The GP_Medium mapping's value becomes JSON null; the written parameter must read back as
        // an empty string, and ReadsBack must still accept it.
        product["bim"]["parameters"].AsArray().First(m => (string)m["name"] == "GP_Medium")["value"] = null;
        var withoutText = JsonDocument.Parse(product.ToJsonString()).RootElement;
        var unit = model.Place((s.Selection, withoutText, s.Family), 0);
        Assert.Equal("", unit.LookupParameter("GP_Medium").AsString());
        Model.ReadsBack(unit, withoutText);
    }

    [Fact]
    public void UpdatingKeepsTheConnectionsAndEqualValuesShareAType()
    {
        var model = new Model(server);
        var right = model.Select("cooler-rectangular-right", 4);
        var unit = model.Place(right, 0);
        // Two placements of the same selection and product must reuse one family type.
        var sibling = model.Place(right, 8);
        Assert.Equal(unit.Symbol.Id, sibling.Symbol.Id);
        // The first unit's HVAC inlet is found before the update so that its Id can be looked up
        // afterwards.
        var inlet = unit.MEPModel.ConnectorManager.Connectors.First(c => c.Domain == Domain.DomainHvac && c.AssignedFlowDirection == FlowDirectionType.In);
        using (var t = new Transaction(model.Document, "kanaal"))
        {
            t.Start();
            var type = new FilteredElementCollector(model.Document).OfClass(typeof(DuctType)).Cast<DuctType>().First(d => d.FamilyName == "Rectangular Duct");
            // A rectangular duct is drawn 3 units out of the inlet along its Z basis, so the inlet
            // is connected before the update.
            Duct.Create(model.Document, type.Id, model.Level.Id, inlet, inlet.Origin + inlet.CoordinateSystem.BasisZ * 3);
            t.Commit();
        }
        // The sibling's snapshot is taken first to prove afterwards that the update touched only
        // the target unit.
        var siblingSnapshot = RevitWriter.ReadSnapshot(sibling);

        var left = model.Select("cooler-rectangular-left", 4);
        // Apply with an existing unit must return that same instance, now with the left
        // selection's values, a type distinct from the sibling's, and its inlet still connected.
        Assert.Same(unit, RevitWriter.Apply(model.Document, left.Selection, left.Product, left.Family, unit));
        Model.ReadsBack(unit, left.Product);
        Assert.NotEqual(sibling.Symbol.Id, unit.Symbol.Id);
        Assert.True(unit.MEPModel.ConnectorManager.Connectors.First(c => c.Id == inlet.Id).IsConnected);
        Assert.Equal(siblingSnapshot, RevitWriter.ReadSnapshot(sibling));
    }

    [Fact]
    public void AFailedApplyLeavesTheModelAsItWas()
    {
        var model = new Model(server);
        var cooler = model.Select("cooler-round-left", 4);
        var unit = model.Place(cooler, 0);
        // This 3-row selection supplies the replacement product for each refused attempt below.
        var heater = model.Select("cooler-round-right", 3);
        // Element count, snapshot and type id recorded here define the state that Unchanged checks
        // after each refused Apply.
        int count = new FilteredElementCollector(model.Document).GetElementCount();
        var snapshot = RevitWriter.ReadSnapshot(unit);
        var symbol = unit.Symbol.Id;
        void Unchanged()
        {
            Assert.Equal(count, new FilteredElementCollector(model.Document).GetElementCount());
            Assert.Equal(snapshot, RevitWriter.ReadSnapshot(unit));
            Assert.Equal(symbol, unit.Symbol.Id);
        }

        var missing = System.Text.Json.Nodes.JsonNode.Parse(heater.Product.GetRawText());
        // A mapping that names a parameter the family lacks must throw InvalidOperationException
        // naming that parameter.
        missing["bim"]["parameters"].AsArray().Add(new System.Text.Json.Nodes.JsonObject { ["name"] = "GP_Not_In_The_Family", ["unit"] = "mm", ["value"] = 1 });
        var error = Assert.Throws<InvalidOperationException>(() => RevitWriter.Apply(model.Document, heater.Selection, JsonDocument.Parse(missing.ToJsonString()).RootElement, heater.Family, unit));
        Assert.Contains("GP_Not_In_The_Family", error.Message);
        Unchanged();

        var checksum = System.Text.Json.Nodes.JsonNode.Parse(heater.Product.GetRawText());
        // A sha256 replaced by a different 64-character value must be refused with a message
        // containing modelchecksum.
        checksum["bim"]["sha256"] = new string('0', 64);
        Assert.Contains("modelchecksum", Assert.Throws<InvalidOperationException>(() => RevitWriter.Apply(model.Document, heater.Selection, JsonDocument.Parse(checksum.ToJsonString()).RootElement, heater.Family, unit)).Message);
        Unchanged();

        // An already-cancelled token must make Apply throw OperationCanceledException and leave
        // the model untouched.
        Assert.Throws<OperationCanceledException>(() => RevitWriter.Apply(model.Document, heater.Selection, heater.Product, heater.Family, unit, null, null, new CancellationToken(true)));
        Unchanged();

        // The unit is pinned in its own transaction, and the next Apply must refuse with a message
        // containing niet-vastgezette.
        using (var t = new Transaction(model.Document, "vastzetten")) { t.Start(); unit.Pinned = true; t.Commit(); }
        Assert.Contains("niet-vastgezette", Assert.Throws<InvalidOperationException>(() => RevitWriter.Apply(model.Document, heater.Selection, heater.Product, heater.Family, unit)).Message);
        Unchanged();
    }

    [Fact]
    public void TheSavedSnapshotSurvivesSaveAndReopen()
    {
        var model = new Model(server);
        var unit = model.Place(model.Select("changeover-round-left", 4), 0);
        var path = Path.Combine(Path.GetTempPath(), "calroro-" + Guid.NewGuid().ToString("N") + ".rvt");
        model.Document.SaveAs(path, new SaveAsOptions());
        model.Document.Close(false);
        var reopened = model.Document.Application.OpenDocumentFile(path);
        // The reopened element is found by UniqueId; its Id and snapshot must equal those read
        // from the original instance, and it must still count as a GP unit.
        var again = (FamilyInstance)reopened.GetElement(unit.UniqueId);
        Assert.Equal(unit.Id, again.Id);
        Assert.Equal(RevitWriter.ReadSnapshot(unit), RevitWriter.ReadSnapshot(again));
        Assert.True(RevitWriter.IsGpUnit(again));
    }
}
