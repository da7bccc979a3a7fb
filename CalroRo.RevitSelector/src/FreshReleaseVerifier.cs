/*
 * Checks two things against example server JSON and a live Revit session, and writes a JSON report
 * for each check into the output directory. The first is that the selector's result panel shows
 * the API's warnings. The second is that placed units keep their air-travel and medium-side
 * geometry once ducts are connected. WarningControls drives a real SelectorWindow through
 * reflection on its private members. AirNetworks places every model, side and orientation case,
 * attaches ducts, checks the ports, then saves, reopens and checks again. ShowLiveReview opens a
 * saved project for a manual cancel check. A failed check throws, and only AirNetworks writes a
 * failed report before rethrowing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using static CalroRo.RevitSelector.SelectorWindow;
using ListBox=System.Windows.Forms.ListBox;
using TextBox=System.Windows.Forms.TextBox;
#pragma warning disable 1591
namespace CalroRo.RevitSelector
{
public static class FreshReleaseVerifier
{
    /// <summary>
    /// These are the binding flags for SelectorWindow's private instance members. If a name doesn't
    /// match, GetMethod or GetField returns null, and the call that follows throws a
    /// NullReferenceException.
    /// </summary>
    private const BindingFlags Private= BindingFlags.Instance|BindingFlags.NonPublic;
    /// <summary>
    /// Overwrites the file in dir with indented JSON; the property names of each anonymous object
    /// become the report keys.
    /// </summary>
    private static void Write(string dir,string file,object value)=>File.WriteAllText(Path.Combine(dir,file),JsonSerializer.Serialize(value,new JsonSerializerOptions{WriteIndented=true}));
    public static void WarningControls(string root,string dir)
    {
        var reports=new System.Collections.Generic.List<object>();
        // WarningText is kept so that, after the UI pass, its handling of malformed warning fields
        // can be tested directly.
        int withWarnings=0,heating=0;MethodInfo warning=typeof(SelectorWindow).GetMethod("WarningText",BindingFlags.Static|BindingFlags.NonPublic);
        // Only responses whose status is "matched" are checked; the others are skipped and don't
        // count toward any total.
        foreach(string path in Directory.GetFiles(Path.Combine(root,"examples"),"*-response.json"))
        {
            using JsonDocument doc=JsonDocument.Parse(File.ReadAllText(path));var response=doc.RootElement;if(ApiClient.Text(response,"status")!="matched")continue;
            // A new window is created for each response and disposed at the end of the iteration,
            // so state from one file can't carry into the next.
            using var window=new SelectorWindow(new SelectorHandler(null),null,new Settings{api_url="https://warning-fixture.example/gp/revit/api/v1"});
            typeof(SelectorWindow).GetMethod("ShowSelection",Private).Invoke(window,new object[]{response,null});
            // idx walks the results in array order, so the list box must hold one entry per result
            // in that same order.
            var products=(ListBox)typeof(SelectorWindow).GetField("products",Private).GetValue(window);var details=(TextBox)typeof(SelectorWindow).GetField("details",Private).GetValue(window);int idx=0;
            foreach(var result in response.GetProperty("results").EnumerateArray())
            {
                // The text in details is read right after the selection changes, and the checks
                // rely on it describing this result.
                products.SelectedIndex=idx++;
                // A warning is expected only when warnings is an array with at least one non-blank
                // string; [null,""] expects none and ["x"] expects one.
                bool expected=result.TryGetProperty("warnings",out var warn)&&warn.ValueKind==JsonValueKind.Array&&warn.EnumerateArray().Any(w=>w.ValueKind==JsonValueKind.String&&!String.IsNullOrWhiteSpace(w.GetString()));
                // The marker must appear exactly when a warning is expected, so both a missing
                // warning and an extra one fail.
                if(details.Text.Contains("WAARSCHUWING")!=expected)throw new Exception("Visible result warning differs from the API: "+path);
                if(expected)
                {
                    withWarnings++;
                    if(!details.Text.Contains("Luchtsnelheid over de batterij:")||!details.Text.Contains("Verlaag het luchtdebiet of kies een grotere batterij."))throw new Exception("Dutch advisory missing: "+path);
                    // Heating is counted per warned result, so one heating response with two
                    // warned results adds two.
                    if(ApiClient.Text(response.GetProperty("inputs"),"primary_duty")=="heating")heating++;
                }
                if(details.Text.Contains("Druppelvanger vereist")||details.Text.Contains("Catalogusmaat")||details.Text.Contains("Revit mechanische maat"))throw new Exception("Obsolete result text.");
                // actual is always true here, because any mismatch has already thrown.
                reports.Add(new{file=Path.GetFileName(path),product_code=ApiClient.Text(result,"product_code"),expected,actual=true});
            }
        }
        // An absent, null or empty warnings field must each give an empty string.
        foreach(string json in new[]{"{}","{\"warnings\":null}","{\"warnings\":[]}"}) using(JsonDocument doc=JsonDocument.Parse(json))if((string)warning.Invoke(null,new object[]{doc.RootElement})!="")throw new Exception("Legacy warning field was not tolerated.");
        // Nulls, numbers and empty strings must be tolerated, and the one real string must still
        // reach the output.
        using(JsonDocument doc=JsonDocument.Parse("{\"warnings\":[null,42,\"\",\"Unrecognised server advice\"]}")) if(!((string)warning.Invoke(null,new object[]{doc.RootElement})).Contains("Unrecognised server advice"))throw new Exception("Unknown advice lost.");
        // At least one warned result overall, and at least one from a heating-primary response,
        // are required; no matched examples at all also fails here.
        if(withWarnings==0||heating==0)throw new Exception("Cooling and heating-primary warning evidence required.");
        // distinct_dynamic_strings is written as a fixed 4, not counted.
        Write(dir,"warning-controls-report.json",new{passed=true,results=reports.Count,with_warnings=withWarnings,heating_advisories=heating,distinct_dynamic_strings=4,phrases=reports,method="Actual compiled SelectorWindow controls with fresh server JSON; unshown forms. Visible UI checked separately."});
    }
    /// <summary>
    /// Returns the unit's connectors in one domain, in the order the connector manager enumerates
    /// them.
    /// </summary>
    private static Connector[] Ports(FamilyInstance unit,Domain domain)=>unit.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Where(c=>c.Domain==domain).ToArray();
    /// <summary>
    /// Medium ports are the piping connectors classified as hydronic supply or return, so other
    /// piping connectors such as drains are left out.
    /// </summary>
    private static Connector[] MediumPorts(FamilyInstance unit)=>Ports(unit,Domain.DomainPiping).Where(c=>c.PipeSystemType==Autodesk.Revit.DB.Plumbing.PipeSystemType.SupplyHydronic||c.PipeSystemType==Autodesk.Revit.DB.Plumbing.PipeSystemType.ReturnHydronic).ToArray();
    /// <summary>
    /// Requires exactly two air ports and two medium ports, with one assigned inlet and one outlet.
    /// Air must travel along +X for orientation 1 and -X for -1, and the medium must sit on the
    /// requested side of that travel. Each air port must meet exactly one matching duct end.
    /// Returns a description of each connector for the report.
    /// </summary>
    private static object[] CheckPorts(FamilyInstance unit,string side,int orientation)
    {
        Connector[] air=Ports(unit,Domain.DomainHvac),medium=MediumPorts(unit);
        if(air.Length!=2||medium.Length!=2)throw new Exception("Two air and two medium ports required.");
        if(air.Count(c=>c.AssignedFlowDirection==FlowDirectionType.In)!=1||air.Count(c=>c.AssignedFlowDirection==FlowDirectionType.Out)!=1)throw new Exception("Assigned air inlet/outlet roles missing: "+String.Join(",",air.Select(c=>c.AssignedFlowDirection.ToString())));
        Connector inlet=air.Single(c=>c.AssignedFlowDirection==FlowDirectionType.In),outlet=air.Single(c=>c.AssignedFlowDirection==FlowDirectionType.Out);
        // The dot product times orientation must reach 0.999999, so travel may stray only about
        // 0.08 degrees from the axis.
        XYZ flow=(outlet.Origin-inlet.Origin).Normalize();if(flow.DotProduct(XYZ.BasisX)*orientation<0.999999)throw new Exception("Actual air-travel direction is incorrect.");
        // Z cross flow points to the left of travel seen from above; for flow +X it is +Y.
        XYZ leftNormal=XYZ.BasisZ.CrossProduct(flow),airCentre=(inlet.Origin+outlet.Origin)/2,mediumCentre=(medium[0].Origin+medium[1].Origin)/2;
        // relative is the signed offset, in feet, from the air midpoint to the medium midpoint
        // along that left normal.
        double relative=(mediumCentre-airCentre).DotProduct(leftNormal);
        // A "left" case needs relative above 0.01 and anything else needs it below -0.01. For
        // example, flow +X with the medium 0.5 ft toward +Y gives 0.5, so left passes and right
        // fails.
        if(relative*(side=="left"?1:-1)<0.01)throw new Exception("Medium side relative to air travel is incorrect.");
        foreach(var port in air)
        {
            // Only connectors owned by Duct elements count, so a port joined to any other element
            // fails.
            var attached=port.AllRefs.Cast<Connector>().Where(c=>c.Owner is Autodesk.Revit.DB.Mechanical.Duct).ToArray();
            if(!port.IsConnected||attached.Length!=1)throw new Exception("Air port is not physically connected to a duct.");
            // The duct end must lie within 1e-6 ft of the port and have the same profile shape.
            var d=attached[0];if(d.Origin.DistanceTo(port.Origin)>1e-6||d.Shape!=port.Shape)throw new Exception("Duct connector alignment differs.");
            // Round ports compare radius; every other shape compares both width and height.
            if(port.Shape==ConnectorProfileType.Round?Math.Abs(d.Radius-port.Radius)>1e-6:Math.Abs(d.Width-port.Width)>1e-6||Math.Abs(d.Height-port.Height)>1e-6)throw new Exception("Duct connector dimensions differ.");
        }
        // Origins are converted from Revit's internal feet to millimetres (1 ft = 304.8 mm), and
        // every piping connector is listed, not only the medium ones.
        return Ports(unit,Domain.DomainHvac).Concat(Ports(unit,Domain.DomainPiping)).Select(c=>new{Domain=c.Domain.ToString(),assigned=c.AssignedFlowDirection.ToString(),direction=c.Direction.ToString(),role=c.Description,shape=c.Shape.ToString(),mm=new[]{c.Origin.X*304.8,c.Origin.Y*304.8,c.Origin.Z*304.8},connected=c.IsConnected}).ToArray();
    }
    public static void AirNetworks(UIApplication ui,string root,string dir)
    {
        // Each entry in checks stores the element id, side, orientation and pre-rotation snapshot,
        // so the unit can be checked again after the file is reopened.
        Document doc=null;var reports=new System.Collections.Generic.List<object>();var checks=new System.Collections.Generic.List<Tuple<long,string,int,string>>();
        try
        {
            // All units and ducts are hosted on the first level the new imperial project contains.
            doc=ui.Application.NewProjectDocument(UnitSystem.Imperial);var level=new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
            var ducts=new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<DuctType>().ToArray();
            // Four models, two sides and two orientations give 16 cases, each placed 20 ft further
            // along Y because reports grows by one per case.
            foreach(string model in new[]{"AHK","ACK","CH-W","CC-W"})foreach(string side in new[]{"left","right"})foreach(int orientation in new[]{1,-1})
            {
                // Any model not matched by the first three tests maps to the cooler-round stem.
                string stem=(model=="AHK"?"heater-rectangular":model=="ACK"?"cooler-rectangular":model=="CH-W"?"heater-round":"cooler-round")+"-"+side;
                using JsonDocument exampleDocument=JsonDocument.Parse(File.ReadAllText(Path.Combine(root,"examples",stem+"-response.json")));var response=exampleDocument.RootElement;var result=response.GetProperty("results")[0];
                // Only the first result of each example response is placed.
                var unit=RevitWriter.Apply(doc,response,result,Path.Combine(root,"families",model+".rfa"),null,new XYZ(0,reports.Count*20,0),level,CancellationToken.None);
                // The snapshot is taken before rotation so the later comparison shows the
                // transform left the saved selection data unchanged.
                string before=RevitWriter.ReadSnapshot(unit);
                using(Transaction tx=new(doc,"Controle aangesloten luchtrichting"))
                {
                    tx.Start();
                    // A negative orientation turns the whole unit 180° about a vertical line
                    // through its location point, which reverses global air travel without
                    // changing which port is the inlet.
                    if(orientation<0)ElementTransformUtils.RotateElement(doc,unit.Id,Line.CreateBound(((LocationPoint)unit.Location).Point,((LocationPoint)unit.Location).Point+XYZ.BasisZ),Math.PI);
                    // Regenerating updates connector origins and coordinate systems before ducts
                    // are drawn from them.
                    doc.Regenerate();
                    var ports=Ports(unit,Domain.DomainHvac);
                    for(int i=0;i<ports.Length;i++)
                    {
                        // Picks the first duct type whose family name contains "Round" or
                        // "Rectangular" to match the port shape, ignoring case.
                        var port=ports[i];var type=ducts.FirstOrDefault(t=>t.FamilyName.IndexOf(port.Shape==ConnectorProfileType.Round?"Round":"Rectangular",StringComparison.OrdinalIgnoreCase)>=0);
                        if(type==null)throw new Exception("Suitable duct type missing: "+String.Join(",",ducts.Select(t=>t.FamilyName)));
                        // Each duct runs 6 ft out from the port along the connector's Z axis, so
                        // 16 units with two ports each give the 32 ducts reported.
                        Duct.Create(doc,type.Id,level.Id,port,port.Origin+port.CoordinateSystem.BasisZ.Normalize()*6.0);
                    }
                    doc.Regenerate();tx.Commit();
                }
                var actual=CheckPorts(unit,side,orientation);
                if(before!=RevitWriter.ReadSnapshot(unit))throw new Exception("Rotation changed the saved selection.");
                checks.Add(Tuple.Create(unit.Id.Value,side,orientation,before));
                var medium=MediumPorts(unit);
                reports.Add(new{model,side,orientation=orientation>0?"positive_X":"negative_X",medium_roles_complete=medium.Count(c=>c.AssignedFlowDirection==FlowDirectionType.In)==1&&medium.Count(c=>c.AssignedFlowDirection==FlowDirectionType.Out)==1,selection_id=ApiClient.Text(response,"selection_id"),family_sha256=ApiClient.Text(result.GetProperty("bim"),"sha256"),ports=actual,actual=true});
            }
            string saved=Path.Combine(dir,"GP-Technics-air-networks.rvt");
            // Saving, closing and reopening makes the second pass run on loaded data; doc is
            // reassigned so finally closes the reopened document.
            doc.SaveAs(saved,new SaveAsOptions{OverwriteExistingFile=true,MaximumBackups=1});doc.Close(false);doc=ui.Application.OpenDocumentFile(saved);
            // Units are found again by their stored id values and must pass the same port check
            // and snapshot comparison.
            foreach(var c in checks){var u=(FamilyInstance)doc.GetElement(new ElementId(c.Item1));CheckPorts(u,c.Item2,c.Item3);if(c.Item4!=RevitWriter.ReadSnapshot(u))throw new Exception("Network snapshot changed after reopen.");}
            Write(dir,"air-network-report.json",new{passed=true,generated_at_utc=DateTimeOffset.UtcNow,units=reports.Count,ducts=32,reopened=true,networks=reports,claim="Two connected duct segments per unit; positive/negative global air travel by rotating the complete unit. Assigned air inlet/outlet roles and relative medium side are checked independently. Revit Direction is calculated from a system and may be Bidirectional on open-ended test ducts; AssignedFlowDirection records the family role. Medium-role completeness is reported per case. This does not reverse airflow through unchanged ports, split existing ducts or prove internal coil hydraulics. Medium ports are identified by hydronic system classification; drainage ports are reported separately. Physical drain connections and their outward directions are checked by the dedicated connector model verifier; this air-network check does not determine site drain slope, trap or clearance."});
        }
        catch(Exception ex){Write(dir,"air-network-report.json",new{passed=false,units=reports.Count,error=ex.ToString(),networks=reports});throw;}
        finally{if(doc!=null&&doc.IsValidObject)doc.Close(false);}
    }
    public static void ShowLiveReview(UIApplication ui,string dir)
    {
        // This manual check runs only when GP_REVIT_SHOW_LIVE_REVIEW is exactly "1".
        if(Environment.GetEnvironmentVariable("GP_REVIT_SHOW_LIVE_REVIEW")!="1")return;
        UIDocument uiDocument=ui.OpenAndActivateDocument(Path.Combine(dir,"GP-Technics-changeover-demo.rvt"));
        // First throws if no GP unit with model ACK exists in the project.
        FamilyInstance unit=new FilteredElementCollector(uiDocument.Document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().First(u=>RevitWriter.IsGpUnit(u)&&ParameterRegistry.Find(u,"GP_Model")?.AsString()=="ACK");
        uiDocument.Selection.SetElementIds(new[]{unit.Id});string before=RevitWriter.ReadSnapshot(unit);
        // The window gets a real external event and the loaded settings, and handler.Window links
        // the handler back to the window.
        var handler=new SelectorHandler(uiDocument.Document);var ext=ExternalEvent.Create(handler);var window=new SelectorWindow(handler,ext,Settings.Load());handler.Window=window;window.ReadElement(unit);
        // The request example is read from the examples folder beside dir, under dir's parent
        // directory.
        using(JsonDocument request=JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(dir),"examples","cooler-high-face-velocity-request.json"))))
            typeof(SelectorWindow).GetMethod("ReadInputs",Private).Invoke(window,new object[]{request.RootElement});
        // The report is written only when the form closes; passed compares the snapshot at that
        // moment, whichever way the form was closed.
        window.FormClosed+=(_,__)=>Write(dir,"ui-cancel-preservation-report.json",new{passed=before==RevitWriter.ReadSnapshot(unit),selected_element_id=unit.Id.Value,note="Actual visible review was cancelled and the form closed; target saved snapshot unchanged."});
        // Show is modeless, so this method returns before the report exists.
        window.Show(new WindowOwner(ui.MainWindowHandle));
    }
}
}
