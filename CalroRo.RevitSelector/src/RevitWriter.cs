/*
 * Places a new family instance, or retypes an existing one, from a JSON product selection, then
 * checks the result inside Revit. Apply first checks the family file against the product's
 * checksum. TypeNames reads the file's type-parameter names once per hash. Apply then loads the
 * family or reuses it after checking a JSON stamp kept in extensible storage. It finds or creates
 * a type named after its type values, writes every mapped parameter and reads each one back,
 * checks connectors and dimensions, reconnects captured connections and stores a selection
 * snapshot, all within one transaction group. The static dictionaries TypeNamesByHash and
 * ReleaseByHash persist across calls and are keyed by the family checksum.
 */
using System.Security.Cryptography;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System.Text.Json;
using System.Threading;
namespace CalroRo.RevitSelector;
public static class RevitWriter
{
    /// <summary>
    /// Opens the family file as a separate document, once per checksum, and returns the names of
    /// all its type (non-instance) parameters. It first requires a shared type parameter whose GUID
    /// is ParameterRegistry.ReleaseGuid and whose value on every family type equals release. The
    /// result is cached, so later calls with the same hash skip the file. They must still pass the
    /// same release string, or they throw.
    /// </summary>
    private static HashSet<string> TypeNames(Document project, string familyPath, string hash, string release)
    {
        if (TypeNamesByHash.TryGetValue(hash, out var cached))
        {
            // A checksum that was cached under one release but is now requested with another is
            // rejected instead of trusting the cache.
            if (ReleaseByHash[hash] != release) throw new InvalidOperationException("De interne modelrelease komt niet overeen met de selectie.");
            return cached;
        }
        // The probe document is only read, and the finally block closes it without saving, even
        // when a check below throws.
        var probe = project.Application.OpenDocumentFile(familyPath);
        try
        {
            if (!probe.IsFamilyDocument) throw new InvalidOperationException("Een Revit family werd verwacht.");
            var fm = probe.FamilyManager;
            var releaseParameter = fm.Parameters.Cast<FamilyParameter>().FirstOrDefault(p => p.IsShared && p.GUID == ParameterRegistry.ReleaseGuid && !p.IsInstance);
            var types = fm.Types.Cast<FamilyType>().ToArray();
            // A family with no types fails this check, as does any single type whose release value
            // differs, so a partly stamped family is rejected.
            if (releaseParameter is null || types.Length == 0 || types.Any(t => t.AsString(releaseParameter) != release)) throw new InvalidOperationException("Het model is gedownload, maar de interne modelrelease ontbreekt of wijkt af. GP Technics moet een geschikte modelrelease publiceren; er is niets geplaatst.");
            cached = new HashSet<string>(probe.FamilyManager.Parameters.Cast<FamilyParameter>().Where(p => !p.IsInstance).Select(p => p.Definition.Name));
            TypeNamesByHash[hash] = cached; ReleaseByHash[hash] = release; return cached;
        }
        finally { probe.Close(false); }
    }

    /// <summary>
    /// Reads GP_Model from the instance, or from its type when the instance lacks it, and accepts
    /// only the four listed codes. A null unit, a missing parameter or an unlisted code all return
    /// false.
    /// </summary>
    public static bool IsGpUnit(FamilyInstance? unit)
    {
        if (unit is null) return false;
        var code = (ParameterRegistry.Find(unit, "GP_Model") ?? ParameterRegistry.Find(unit.Symbol, "GP_Model"))?.AsString();
        return new[] { "AHK", "ACK", "CH-W", "CC-W" }.Contains(code);
    }


    /// <summary>
    /// Runs the same checksum and release checks as Apply without opening a transaction, so a
    /// caller can reject a family before starting placement. If the project has no family with the
    /// product's name, the check passes after the file checks. If it has one, its stored stamp must
    /// match both the hash and the release.
    /// </summary>
    public static void VerifyFamilyForPlacement(Document document, JsonElement product, string familyPath)
    {
        var bim = product.GetProperty("bim");
        var hash = ApiClient.Text(bim, "sha256");
        var release = ApiClient.Text(bim, "release");
        // The product must have the accepted_geometry status and a non-empty hash, and the file
        // must exist with a matching checksum. Any failed condition throws one shared error.
        if (ApiClient.Text(bim, "status") != "accepted_geometry" || string.IsNullOrEmpty(hash) || !File.Exists(familyPath) ||
            ApiClient.Hash(File.ReadAllBytes(familyPath)) != hash) throw new InvalidOperationException("Onbeschikbaar model of onjuiste modelchecksum.");
        // Called for its checks only; the returned names are discarded here but stay cached for
        // Apply.
        TypeNames(document, familyPath, hash, release);
        var existing = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == ApiClient.Text(product,"family"));
        if (existing is null) return;
        // A loaded family that carries no stamp cannot be proven to match, so it is refused rather
        // than assumed current.
        var raw = Stored(existing, FamilySchemaId) ?? throw new InvalidOperationException("Deze geladen family heeft geen geverifieerde modelrelease. Gebruik een nieuw project of voer eerst een expliciete family-upgrade uit.");
        using var stored = JsonDocument.Parse(raw); if (ApiClient.Text(stored.RootElement, "sha256") != hash || ApiClient.Text(stored.RootElement, "release") != release) throw new InvalidOperationException("Een andere modelrelease is geladen. Gebruik een nieuw project of voer eerst een expliciete family-upgrade uit.");
    }

    /// <summary>
    /// Older snapshot schema, still read by ReadSnapshot as a fallback for instances written before
    /// SchemaId.
    /// </summary>
    internal static readonly Guid OldSchemaId=new("4a643d16-cf96-4c67-a962-0a0963a879ae");
    internal static readonly Guid SchemaId=new("7c9e50e5-5ad9-4a33-bc72-9b8e07da1795");
    private static readonly Guid FamilySchemaId=new("a13592b7-5f0d-43ad-b46c-022980704506");
    /// <summary>
    /// Both caches are filled together in TypeNames and share the same keys.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> TypeNamesByHash=new();
    private static readonly Dictionary<string,string> ReleaseByHash=new();
    /// <summary>
    /// Returns the registered schema for the id or builds it. Each schema has a single public
    /// string field, SnapshotJson, so Stored and Store can exchange any JSON text.
    /// </summary>
    private static Schema SchemaFor(Guid id,string name){Schema? s=Schema.Lookup(id);if(s is not null) return s;var b=new SchemaBuilder(id);b.SetSchemaName(name);b.SetReadAccessLevel(AccessLevel.Public);b.SetWriteAccessLevel(AccessLevel.Public);b.AddSimpleField("SnapshotJson",typeof(string));return b.Finish();}
    /// <summary>
    /// Returns null when the schema was never registered in this session or when the element has no
    /// valid entity for it, so callers can tell a missing stamp apart from a stored one.
    /// </summary>
    private static string? Stored(Element element,Guid id){Schema? schema=Schema.Lookup(id);if(schema is null) return null;Entity entity=element.GetEntity(schema);return entity.IsValid()?entity.Get<string>(schema.GetField("SnapshotJson")):null;}
    /// <summary>
    /// Replaces the element's entity for this schema with a new one holding the text. It must run
    /// inside an open transaction, as it does in Apply.
    /// </summary>
    private static void Store(Element element,Guid id,string name,string text){Schema schema=SchemaFor(id,name);Entity entity=new(schema);entity.Set(schema.GetField("SnapshotJson"),text);element.SetEntity(entity);}
    /// <summary>
    /// Prefers the current snapshot schema and falls back to the old one, returning null when
    /// neither is present.
    /// </summary>
    public static string? ReadSnapshot(Element element)=>Stored(element,SchemaId)??Stored(element,OldSchemaId);

    /// <summary>
    /// Resolves a mapping to the element's parameter by name. GP_Air_Flow is redirected: it is
    /// accepted only when GP_Use_Manual_Airflow is present with value 1 and GP_Manual_Airflow is
    /// present with unit m3_h and the same value. For example, manual 1200 against flow 1200.0005
    /// passes within 0.001, and NLRS_M_c01_debiet is then returned in place of GP_Air_Flow.
    /// </summary>
    public static Parameter? MappedParameter(Element element, JsonElement mapping, JsonElement[] mappings)
    {
        var name = ApiClient.Text(mapping, "name");
        var parameter = ParameterRegistry.Find(element, name);
        if (name != "GP_Air_Flow") return parameter;
        var manual = mappings.FirstOrDefault(m => ApiClient.Text(m, "name") == "GP_Manual_Airflow");
        var use = mappings.FirstOrDefault(m => ApiClient.Text(m, "name") == "GP_Use_Manual_Airflow");
        // A missing manual or use mapping leaves a default JsonElement whose ValueKind is not
        // Object, so the check fails before GetProperty could throw on it.
        var inputsAreValid = manual.ValueKind == JsonValueKind.Object && use.ValueKind == JsonValueKind.Object &&
            use.GetProperty("value").GetInt32() == 1 && ApiClient.Text(manual, "unit") == "m3_h" && ApiClient.Text(mapping, "unit") == "m3_h" &&
            Math.Abs(manual.GetProperty("value").GetDouble() - mapping.GetProperty("value").GetDouble()) <= 0.001;
        if (!inputsAreValid) throw new InvalidOperationException("Ontwerpdebiet vereist een overeenkomend handmatig luchtdebiet.");
        return ParameterRegistry.Find(element, "NLRS_M_c01_debiet");
    }

    /// <summary>
    /// Returns only End connectors, from an MEP curve or from a family instance's MEP model. Any
    /// other element, or null, gives an empty array.
    /// </summary>
    private static Connector[] PhysicalPorts(Element element)
    {
        var manager = element is MEPCurve curve ? curve.ConnectorManager : (element as FamilyInstance)?.MEPModel?.ConnectorManager;
        return manager?.Connectors.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End).ToArray() ?? Array.Empty<Connector>();
    }

    /// <summary>
    /// Records each end-to-end link from the unit's connectors to a curve or family instance other
    /// than the unit itself. It saves the peer's ids and the unit connector's position, axis, size
    /// and pipe system, so the link can be found again after the type changes. Width and height are
    /// set only for rectangular connectors and the diameter only for round ones; the other sizes
    /// stay 0.
    /// </summary>
    private static ExistingConnection[] CaptureConnections(FamilyInstance? unit)
    {
        if (unit is null) return Array.Empty<ExistingConnection>();
        var links = new List<ExistingConnection>();
        foreach (var port in PhysicalPorts(unit))
        foreach (Connector peer in port.AllRefs.Cast<Connector>().Where(p => p.Owner.Id != unit.Id && p.ConnectorType == ConnectorType.End && (p.Owner is MEPCurve || p.Owner is FamilyInstance)))
            links.Add(new() { PeerOwner = peer.Owner.Id, PeerConnector = peer.Id, Domain = port.Domain, Shape = port.Shape, Origin = port.Origin,
                Width = port.Shape==ConnectorProfileType.Rectangular?port.Width:0, Height = port.Shape==ConnectorProfileType.Rectangular?port.Height:0,
                Diameter = port.Shape==ConnectorProfileType.Round?port.Radius*2:0, Axis = port.CoordinateSystem.BasisZ,
                PipeSystem = port.Domain==Domain.DomainPiping ? port.PipeSystemType : null });
        return links.ToArray();
    }

    /// <summary>
    /// Runs after the new type is set. For each recorded link it looks for exactly one connector on
    /// the unit that matches the recorded domain, shape, position, axis, size and pipe system. It
    /// reconnects that connector only if the peer still exists at the same spot.
    /// </summary>
    private static void PreserveConnections(FamilyInstance unit, ExistingConnection[] links)
    {
        // Revit lengths are in feet, so 1 / 304.8 / 1000 feet is one thousandth of a millimetre.
        const double tolerance = 1.0 / 304.8 / 1000;
        foreach (var link in links)
        {
            // Require exactly one matching connector at the stored location and verify the peer's identity.
            var candidates = PhysicalPorts(unit).Where(p => p.Domain == link.Domain && p.Shape == link.Shape &&
                p.Origin.DistanceTo(link.Origin) <= tolerance &&
                p.CoordinateSystem.BasisZ.DotProduct(link.Axis) > 0.999999 &&
                (p.Shape != ConnectorProfileType.Rectangular || (Math.Abs(p.Width - link.Width) <= tolerance && Math.Abs(p.Height - link.Height) <= tolerance)) &&
                (p.Shape != ConnectorProfileType.Round || Math.Abs(p.Radius * 2 - link.Diameter) <= tolerance) &&
                (link.PipeSystem is null || p.PipeSystemType == link.PipeSystem.Value)).ToArray();
            // If the peer element was deleted, GetElement returns null, PhysicalPorts returns an
            // empty array and peer stays null, which leads to the throw below.
            var peer = PhysicalPorts(unit.Document.GetElement(link.PeerOwner)).SingleOrDefault(p => p.Id == link.PeerConnector);
            // Zero or several candidates, or a moved peer, abort before the transaction is
            // committed, so the retype is not kept.
            if (candidates.Length != 1 || peer is null || peer.Origin.DistanceTo(link.Origin) > tolerance) throw new InvalidOperationException("Deze wijziging verplaatst of wijzigt een aangesloten connector. Maak de betreffende aansluitingen eerst los en sluit ze na de wijziging opnieuw aan. De batterij en bestaande verbindingen zijn niet gewijzigd.");
            // A connector that kept its link through the type change is left alone; otherwise it
            // is reconnected to the same peer.
            if (!candidates[0].IsConnectedTo(peer)) candidates[0].ConnectTo(peer);
        }
        unit.Document.Regenerate();
    }

    /// <summary>
    /// Performs the whole placement in one transaction inside a transaction group, so it forms a
    /// single undo step. With a target it retypes that instance; otherwise it needs a point and
    /// level to create a new instance. The cancellation token is checked between the main stages,
    /// and any throw before the commit leaves the project unchanged.
    /// </summary>
    public static FamilyInstance Apply(Document document, JsonElement selection, JsonElement product, string familyPath, FamilyInstance? target, XYZ? point = null, Level? level = null, CancellationToken cancellation = default, JsonElement connection = default)
    {
        cancellation.ThrowIfCancellationRequested();
        ApiClient.ValidateSelection(selection);
        if (document.IsFamilyDocument || document.IsReadOnly) throw new InvalidOperationException("Open een bewerkbaar Revit-project.");
        if (target is not null)
        {
            // A target must belong to this document, carry a recognised model code and not be
            // pinned.
            if (!target.Document.Equals(document)) throw new InvalidOperationException("Selecteer een GP Technics batterij in dit project.");
            if (!IsGpUnit(target)) throw new InvalidOperationException("Selecteer een GP Technics batterij met een herkenbare modelcode.");
            if (target.Pinned) throw new InvalidOperationException("Selecteer een niet-vastgezette GP Technics batterij in dit project.");
        }
        var bim = product.GetProperty("bim");
        var series = ApiClient.Text(product, "family");
        var hash = ApiClient.Text(bim, "sha256");
        var release = ApiClient.Text(bim, "release");
        // The same file checks as VerifyFamilyForPlacement are repeated, because Apply can be
        // called without it.
        if (ApiClient.Text(bim, "status") != "accepted_geometry" || string.IsNullOrEmpty(hash) || !File.Exists(familyPath) ||
            ApiClient.Hash(File.ReadAllBytes(familyPath)) != hash) throw new InvalidOperationException("Onbeschikbaar model of onjuiste modelchecksum.");
        var mappings = bim.GetProperty("parameters").EnumerateArray().ToArray();
        // Reads or reuses the cached type-parameter names. These decide which mappings are treated
        // as type values and which as instance values.
        var typeNames = TypeNames(document, familyPath, hash, release);
        FamilyInstance? placed = null;
        using (var group = new TransactionGroup(document, "GP Technics selectie toepassen"))
        {
            group.Start();
            using (var trans = new Transaction(document,"GP Technics batterij"))
            {
                trans.Start();
                trans.SetFailureHandlingOptions(trans.GetFailureHandlingOptions().SetFailuresPreprocessor(new RollbackErrors()).SetClearAfterRollback(true));
                ParameterRegistry.EnsureBindings(document);
                // Families are matched by name only, so the stamp check in the else branch is what
                // ties a loaded family to this hash and release.
                var family = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == series);
                if (family is null)
                {
                    if (!document.LoadFamily(familyPath, new FamilyOptions(), out family) || family is null) throw new InvalidOperationException("Kan GP Technics model niet laden.");
                    // The release is checked on the first loaded type only. TypeNames has already
                    // checked every type in the file.
                    var firstType=family.GetFamilySymbolIds().Select(document.GetElement).Cast<FamilySymbol>().First();
                    if (firstType.get_Parameter(ParameterRegistry.ReleaseGuid)?.AsString() != release) throw new InvalidOperationException("De family is niet voorbereid voor deze release.");
                    // Stamps the newly loaded family with its hash and release. Later placements
                    // reach the else branch and compare against this stamp.
                    Store(family,FamilySchemaId,"CalroRoFamilyRelease",JsonSerializer.Serialize(new { sha256=hash,release }));
                }
                else
                {
                    // Never replace existing project geometry during an unrelated placement.
                    var raw = Stored(family,FamilySchemaId) ?? throw new InvalidOperationException("Deze geladen family heeft geen geverifieerde release. Gebruik een nieuw project of voer eerst een expliciete family-upgrade uit.");
                    using var stored = JsonDocument.Parse(raw);
                    if (ApiClient.Text(stored.RootElement,"sha256")!=hash||ApiClient.Text(stored.RootElement,"release")!=release) throw new InvalidOperationException("Een andere modelrelease is geladen. Een expliciete family-upgrade is vereist; bestaande units zijn niet gewijzigd.");
                }
                // The first symbol is the template. Its parameters decide which mappings count as
                // type values, and new types are duplicated from it.
                var symbols = family.GetFamilySymbolIds().Select(document.GetElement).Cast<FamilySymbol>().ToArray();
                var basis = symbols.First();
                // Keeps mappings whose resolved parameter is a type parameter of the file and
                // sorts them by name, so the order of the JSON does not affect the type name
                // below.
                var typeValues = mappings
                    .Where(m => { var p = MappedParameter(basis, m, mappings); return p is not null && typeNames.Contains(p.Definition.Name); })
                    .OrderBy(m => ApiClient.Text(m, "name")).ToArray();
                // The type name is the product's type_name plus the first 12 characters of a hash
                // of the file hash and the sorted type values. Selections with identical type
                // values therefore reuse one type, and any different value produces a new type.
                var typeName = ApiClient.Text(bim, "type_name") + "-" + ApiClient.Hash(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { hash, typeValues }))).Substring(0, 12);
                var selectedType = symbols.FirstOrDefault(s => s.Name == typeName);
                if (selectedType is null)
                {
                    // A new type is written, regenerated and read back. If any value does not
                    // hold, the whole transaction fails instead of keeping a half-set type.
                    selectedType = (FamilySymbol)basis.Duplicate(typeName);
                    foreach (var mapping in typeValues)
                    {
                        var parameter = MappedParameter(selectedType, mapping, mappings);
                        if (!parameter!.IsReadOnly) Write(parameter, mapping);
                    }
                    document.Regenerate();
                    foreach (var mapping in typeValues) if (!Matches(MappedParameter(selectedType, mapping, mappings), mapping))
                            throw new InvalidOperationException("Typeparameter wijkt af van de selectie: " + ApiClient.Text(mapping, "name"));
                }
                else
                {
                    // A type found by name is not rewritten. It must already hold every type
                    // value, which guards against a same-named type edited by hand.
                    foreach (var mapping in typeValues) if (!Matches(MappedParameter(selectedType, mapping, mappings), mapping))
                            throw new InvalidOperationException("Het bestaande type wijkt af van de selectie. De wijziging is teruggedraaid.");
                }
                if (selectedType.get_Parameter(ParameterRegistry.ReleaseGuid)?.AsString()!=release)throw new InvalidOperationException("Modelrelease ontbreekt op het type.");
                // A symbol must be active before it is used for placement.
                if (!selectedType.IsActive) selectedType.Activate();
                document.Regenerate();
                cancellation.ThrowIfCancellationRequested();
                // Connections must be captured before the symbol changes, because the type change
                // can move connectors. With no target the array is empty.
                var existingConnections = CaptureConnections(target);
                if (target is null)
                {
                    if (point is null || level is null) throw new InvalidOperationException("Kies een invoegpunt en niveau.");
                    placed = document.Create.NewFamilyInstance(point, selectedType, level, StructuralType.NonStructural);
                }
                else { target.Symbol = selectedType; placed = target;}
                // Called with every mapped name before any instance values are written.
                ParameterRegistry.ClearOptional(placed, mappings.Select(m=>ApiClient.Text(m,"name")));
                foreach (var mapping in mappings)
                {
                    var name = ApiClient.Text(mapping, "name");
                    // Each mapping is written to the instance parameter when one exists and to the
                    // type parameter otherwise. A name found on neither stops the placement.
                    var parameter = MappedParameter(placed, mapping, mappings) ?? MappedParameter(selectedType, mapping, mappings);
                    if (parameter is null) throw new InvalidOperationException("Ontbrekende modelparameter: " + name);
                    if (!parameter.IsReadOnly) Write(parameter, mapping);
                }
                // In changeover mode both parameters keep whatever they held. Otherwise the mode
                // is written, and the duty becomes heating for heater and cooling for any other
                // mode.
                if (ApiClient.Text(selection.GetProperty("inputs"), "mode") != "changeover")
                {
                    placed.get_Parameter(ParameterRegistry.Instances.Single(s=>s.Name=="GP_Selection_Mode").Guid).Set(ApiClient.Text(selection.GetProperty("inputs"), "mode"));
                    placed.get_Parameter(ParameterRegistry.Instances.Single(s=>s.Name=="GP_Performance_Duty").Guid).Set(ApiClient.Text(selection.GetProperty("inputs"), "mode") == "heater" ? "heating" : "cooling");
                }
                document.Regenerate();
                // After regeneration every mapping is read back, whether instance or type. The
                // first value that differs aborts the transaction.
                foreach (var mapping in mappings) { var p=MappedParameter(placed,mapping,mappings)??MappedParameter(selectedType,mapping,mappings); if (!Matches(p, mapping)) throw new InvalidOperationException($"Revit parametercontrole mislukt: {ApiClient.Text(mapping, "name")}"); }
                // Geometry and connector checks run before reconnection, so a mismatched model
                // fails before existing links are touched.
                ValidateDimensions(placed, product);
                PreserveConnections(placed, existingConnections);
                // Stores the full selection, product and file stamp on the instance as version 2.1
                // JSON. A default or non-object connection is saved as null.
                Store(placed,SchemaId,"CalroRoSelectionV2",JsonSerializer.Serialize(new { storage_version="2.1",selection_id=ApiClient.Text(selection,"selection_id"),selection,inputs=selection.GetProperty("inputs"),source=selection.GetProperty("source"),product,connection=connection.ValueKind==JsonValueKind.Object?(object)connection:null,bim_sha256=hash,bim_release=release }));
                cancellation.ThrowIfCancellationRequested();
                // A commit that Revit does not report as Committed is treated as a failure instead
                // of returning the instance.
                if (trans.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit heeft de wijziging geweigerd.");
            }
            cancellation.ThrowIfCancellationRequested();
            // Assimilate merges the group into one undo entry. Cancelling just before it stops the
            // group from being kept.
            if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Revit heeft de wijziging teruggedraaid.");
        }
        // The transaction only commits after placed has been set, so it is non-null here.
        return placed!;
    }

    public static double Millimetres(Parameter p) => UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters);

    /// <summary>
    /// Parameters for which IsEngineeringNumber is true return their raw double. Otherwise the
    /// value is converted from Revit internal units into the mapping's unit. Litres per hour is
    /// read as cubic metres per hour times 1000, so an internal flow equal to 0.5 m³/h reads as
    /// 500.
    /// </summary>
    public static double ReadNumber(Parameter p,string unit)=>ParameterRegistry.IsEngineeringNumber(p)?p.AsDouble():unit switch
    {
        "mm" => UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters),
        "m3_h" => UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.CubicMetersPerHour),
        "l_h" => UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.CubicMetersPerHour) * 1000,
        "Pa" => UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Pascals),
        "kPa" => UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Kilopascals),
        _ => throw new InvalidOperationException("Onbekende parameter-eenheid: " + unit)
    };

    /// <summary>
    /// Converts a mapping value into the number Revit stores, the inverse of ReadNumber. For
    /// example, 500 l_h becomes 0.5 m³/h and is then converted to internal units. An unknown unit
    /// on a non-engineering parameter throws.
    /// </summary>
    private static double Internal(Parameter p, JsonElement m)
    {
        double v = m.GetProperty("value").GetDouble();
        if (ParameterRegistry.IsEngineeringNumber(p)) return v;
        return ApiClient.Text(m, "unit") switch
        {
            "mm" => UnitUtils.ConvertToInternalUnits(v, UnitTypeId.Millimeters),
            "m3_h" => UnitUtils.ConvertToInternalUnits(v, UnitTypeId.CubicMetersPerHour),
            "l_h" => UnitUtils.ConvertToInternalUnits(v / 1000, UnitTypeId.CubicMetersPerHour),
            "Pa" => UnitUtils.ConvertToInternalUnits(v, UnitTypeId.Pascals),
            "kPa" => UnitUtils.ConvertToInternalUnits(v, UnitTypeId.Kilopascals),
            _ => throw new InvalidOperationException("Een NUMBER parameter was verwacht: " + p.Definition.Name)
        };
    }

    /// <summary>
    /// Compares a parameter with a mapping value by storage type: strings exactly, integers exactly
    /// and doubles within 0.001 in the mapping's unit. A null or empty parameter, or any other
    /// storage type, never matches.
    /// </summary>
    public static bool Matches(Parameter? p, JsonElement m)
    {
        if (p is null || !p.HasValue) return false;
        var value = m.GetProperty("value");
        switch (p.StorageType)
        {
            case StorageType.String:
                // A null JSON string matches the empty string that Write stores for it.
                return p.AsString() == (value.GetString() ?? "");
            case StorageType.Integer:
                return p.AsInteger() == value.GetInt32();
            case StorageType.Double:
                return Math.Abs(ReadNumber(p, ApiClient.Text(m, "unit")) - value.GetDouble()) <= 0.001;
            default:
                return false;
        }
    }

    /// <summary>
    /// Writes a mapping value into a parameter by its storage type. A read-only parameter is not
    /// written; it must already equal the value, or the write fails.
    /// </summary>
    private static void Write(Parameter p, JsonElement m)
    {
        if (p.IsReadOnly) { if (!Matches(p, m)) throw new InvalidOperationException("Alleen-lezen parameter wijkt af: " + p.Definition.Name); return; }
        switch (p.StorageType)
        {
            case StorageType.String: p.Set(m.GetProperty("value").GetString() ?? ""); break;
            case StorageType.Integer: p.Set(m.GetProperty("value").GetInt32()); break;
            case StorageType.Double: p.Set(Internal(p, m)); break;
            default: throw new InvalidOperationException("Onverenigbare modelparameter: " + p.Definition.Name);
        }
    }

    /// <summary>
    /// Checks the placed instance against the product's accepted geometry: duct size, rows and
    /// circuits, the count and roles of its connectors, and casing dimensions derived from family
    /// parameters. Sizes are compared in millimetres within 0.01, and the first mismatch throws.
    /// </summary>
    public static void ValidateDimensions(FamilyInstance instance, JsonElement product)
    {
        var duct = product.GetProperty("duct");
        if (ApiClient.Text(duct, "shape") == "rectangular")
        {
            Length(instance, "GP_Duct_Width", duct.GetProperty("width_mm").GetDouble());
            Length(instance, "GP_Duct_Height", duct.GetProperty("height_mm").GetDouble());
        }
        else Length(instance, "GP_Duct_Used_Size", duct.GetProperty("diameter_mm").GetDouble());
        // Rows and circuits are read from the instance, or from the type when missing, and must
        // equal the product's integers exactly.
        foreach (var name in new[] { "GP_Rows", "GP_Circuits" })
        {
            var p = ParameterRegistry.Find(instance, name) ?? ParameterRegistry.Find(instance.Symbol, name);
            if (p is null || p.AsInteger() != product.GetProperty(name == "GP_Rows" ? "rows" : "circuits").GetInt32()) throw new InvalidOperationException("Onjuiste modelconfiguratie: " + name);
        }
        // Exactly two air connectors are required. A family instance without an MEP model or
        // connector manager fails here.
        Connector[]? connectors = instance.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>().ToArray(); if (connectors is null || connectors.Count(c=>c.Domain==Domain.DomainHvac)!=2)throw new InvalidOperationException("Twee luchtconnectoren vereist.");
        var water=connectors.Where(c=>c.Domain==Domain.DomainPiping&&(c.PipeSystemType==PipeSystemType.SupplyHydronic||c.PipeSystemType==PipeSystemType.ReturnHydronic)).ToArray();
        var drains=connectors.Where(c=>c.Domain==Domain.DomainPiping&&c.PipeSystemType==PipeSystemType.OtherPipe).ToArray();
        var family = ApiClient.Text(product, "family");
        // Only the ACK and CC-W families expect drains, and only outside the legacy release. For
        // them the drain count must be 2, giving 6 connectors in all; for every other case it is
        // 0, giving 4.
        var hasDrain = family == "ACK" || family == "CC-W";
        var legacyRelease = ApiClient.Text(product.GetProperty("bim"), "release") == "2026.10.05.2";
        if (water.Length!=2||water.Count(c=>c.PipeSystemType==PipeSystemType.SupplyHydronic)!=1||water.Count(c=>c.PipeSystemType==PipeSystemType.ReturnHydronic)!=1||
            drains.Length!=(hasDrain&&!legacyRelease?2:0)||connectors.Length!=4+drains.Length)throw new InvalidOperationException("Onjuiste water- of condensafvoerconnectoren voor deze modelrelease.");
        // Supply connectors must flow in and return connectors out. This check is skipped only for
        // CC-W in the legacy release.
        foreach(var c in water)if((!legacyRelease||family!="CC-W")&&(c.PipeSystemType==PipeSystemType.SupplyHydronic?c.AssignedFlowDirection!=FlowDirectionType.In:c.AssignedFlowDirection!=FlowDirectionType.Out))throw new InvalidOperationException("Aanvoer- en retourrollen van de waterconnectoren zijn onjuist.");
        // Connector sizes are stored in feet, so radius × 2 × 304.8 gives the diameter in
        // millimetres, which must be 15 within 0.01.
        foreach(var c in drains)if(!(c.Shape==ConnectorProfileType.Round&&c.AssignedFlowDirection==FlowDirectionType.Out&&Math.Abs(c.Radius*2*304.8-15)<=.01&&c.Description.StartsWith("Condensafvoer",StringComparison.Ordinal)))throw new InvalidOperationException("Condensafvoerconnector moet DN15, uitgaand en herkenbaar zijn.");
        // Air connectors must match the duct's shape and size: the diameter for round ducts, the
        // width and height for rectangular ones.
        foreach (var c in connectors.Where(c => c.Domain == Domain.DomainHvac))
        if (ApiClient.Text(duct, "shape") == "round") { if (c.Shape != ConnectorProfileType.Round || Math.Abs(c.Radius*2*304.8-duct.GetProperty("diameter_mm").GetDouble())>.01) throw new InvalidOperationException("Onjuiste luchtconnector."); }
        else if (c.Shape != ConnectorProfileType.Rectangular || Math.Abs(c.Width*304.8-duct.GetProperty("width_mm").GetDouble())>.01 || Math.Abs(c.Height*304.8-duct.GetProperty("height_mm").GetDouble())>.01) throw new InvalidOperationException("Onjuiste luchtconnector.");
        // The water pipe size and casing depth are checked against the product's mechanical
        // dimensions before the derived sizes are computed.
        var dimensions=product.GetProperty("bim").GetProperty("mechanical_dimensions");Length(instance,"NLRS_P_c01_diameter",dimensions.GetProperty("water_dn_mm").GetDouble());Length(instance,"GP_Plenum_L",dimensions.GetProperty("casing_depth_mm").GetDouble());
        foreach(var c in water)if(c.Shape!=ConnectorProfileType.Round||Math.Abs(c.Radius*2*304.8-dimensions.GetProperty("water_dn_mm").GetDouble())>.01)throw new InvalidOperationException("Onjuiste waterconnector.");
        // For rectangular ducts, transverse = duct width + GP_Length_Y + flange, plus 45 for ACK.
        // For example, 500 + 100 + 30 + 45 = 675. Height = duct height + 2 × flange, and air depth
        // = GP_Plenum_L + 10. For round ducts, transverse = GP_Plenum_B, plus 45 for CC-W; height
        // = GP_Plenum_H; and air depth = GP_Plenum_L + 90.
        double transverse,airDepth;
        if(ApiClient.Text(duct,"shape")=="rectangular"){double flange=Dimension(instance,"GP_Flange_Height");transverse=Dimension(instance,"GP_Duct_Width")+Dimension(instance,"GP_Length_Y")+flange+(family=="ACK"?45:0);var casingHeight=Dimension(instance,"GP_Duct_Height")+2*flange;airDepth=Dimension(instance,"GP_Plenum_L")+10;if(Math.Abs(flange-dimensions.GetProperty("flange_mm").GetDouble())>.01)throw new InvalidOperationException("Onjuiste flensmaat.");
            if(Math.Abs(transverse-dimensions.GetProperty("transverse_width_mm").GetDouble())>.01||Math.Abs(airDepth-dimensions.GetProperty("airflow_depth_mm").GetDouble())>.01||Math.Abs(casingHeight-dimensions.GetProperty("height_mm").GetDouble())>.01)throw new InvalidOperationException("Het model wijkt af van de geaccepteerde mechanische maat.");}
        else{transverse=Dimension(instance,"GP_Plenum_B")+(family=="CC-W"?45:0);var casingHeight=Dimension(instance,"GP_Plenum_H");airDepth=Dimension(instance,"GP_Plenum_L")+90;
            if(Math.Abs(transverse-dimensions.GetProperty("transverse_width_mm").GetDouble())>.01||Math.Abs(airDepth-dimensions.GetProperty("airflow_depth_mm").GetDouble())>.01||Math.Abs(casingHeight-dimensions.GetProperty("height_mm").GetDouble())>.01)throw new InvalidOperationException("Het model wijkt af van de geaccepteerde mechanische maat.");}
    }

    /// <summary>
    /// Looks up a named parameter on the instance, then on its type, and returns it in millimetres.
    /// A missing parameter throws.
    /// </summary>
    private static double Dimension(FamilyInstance instance,string name){Parameter? p=instance.LookupParameter(name)??instance.Symbol.LookupParameter(name);if(p is null)throw new InvalidOperationException("Modelmaat ontbreekt: "+name);return Millimetres(p);}
    /// <summary>
    /// Uses the same instance-then-type lookup as Dimension, but fails with the duct-size error
    /// when the parameter is missing or differs from the expected millimetres by more than 0.01.
    /// </summary>
    private static void Length(FamilyInstance instance, string name, double expected) { var p = instance.LookupParameter(name)??instance.Symbol.LookupParameter(name); if (p is null || Math.Abs(Millimetres(p) - expected) > 0.01) throw new InvalidOperationException("Het model wijkt af van de kanaalmaat."); }

    /// <summary>
    /// One captured link, filled by CaptureConnections and consumed by PreserveConnections.
    /// PeerConnector is the peer connector's Id within its owner element.
    /// </summary>
    private sealed class ExistingConnection
    {
        public ElementId? PeerOwner; public int PeerConnector; public Domain Domain; public ConnectorProfileType Shape;
        public XYZ? Origin; public XYZ? Axis; public double Width, Height, Diameter; public PipeSystemType? PipeSystem;
    }
}
