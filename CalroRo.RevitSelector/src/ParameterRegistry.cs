/*
 * Reads GP shared-parameter specifications from tab-separated files next to the assembly and uses
 * them to look up, bind and clear parameters on Revit elements. Find checks the instance list
 * first, then the native list. EnsureBindings uses DefinitionScope to point the application at a
 * GP definition file for a while. It then checks or creates instance bindings for each "GP
 * Selection" definition on mechanical equipment and duct accessories. ClearOptional empties every
 * instance parameter that is not requested.
 */
namespace CalroRo.RevitSelector;

public sealed class ParameterSpec
{
    public string Name = null!;
    public string DataType = null!;
    public Guid Guid;
    public bool Instance;
}

public static class ParameterRegistry
{
    public const string ReleaseName = "GP_Family_Release";
    public static readonly Guid ReleaseGuid = new("8b1ecbe6-51d5-4a2e-a169-1a0ec3756c89");
    /// <summary>
    /// Each file is read on first use. Lazy's default mode caches an exception, so a missing file
    /// keeps failing on later accesses too.
    /// </summary>
    private static readonly Lazy<ParameterSpec[]> InstanceSpecs = new(() => Read("GP-Instance-Parameters.txt", true));
    private static readonly Lazy<ParameterSpec[]> NativeSpecs = new(() => Read("Original-GP-NLRS-Shared-Parameters.txt", false));
    private static string Root => Path.GetDirectoryName(typeof(ParameterRegistry).Assembly.Location)!;
    public static ParameterSpec[] Instances => InstanceSpecs.Value;
    /// <summary>
    /// Only rows starting with "PARAM" and a tab are used; column 1 is the GUID, 2 the name and 3
    /// the data type. A row with fewer than four columns or a malformed GUID throws.
    /// </summary>
    public static ParameterSpec[] Read(string file, bool instance) => File.ReadAllLines(Path.Combine(Root, file)).Where(l => l.StartsWith("PARAM\t")).Select(l =>
    {
        var c = l.Split('\t');
        return new ParameterSpec { Name = c[2], Guid = new Guid(c[1]), DataType = c[3], Instance = instance };
    }).ToArray();

    public static Autodesk.Revit.DB.Parameter? Find(Autodesk.Revit.DB.Element element, string name)
    {
        // A name found in the instance list is looked up by GUID only, with no fallback by name.
        // Native names fall back to a name lookup. Names in neither list return null even if the
        // element has that parameter.
        var external = Instances.FirstOrDefault(s => s.Name == name);
        if (external != null) return element.get_Parameter(external.Guid);
        var native = NativeSpecs.Value.FirstOrDefault(s => s.Name == name);
        return native == null ? null : element.get_Parameter(native.Guid) ?? element.LookupParameter(name);
    }
    /// <summary>
    /// Changes the application-wide shared parameter file and restores the previous path on
    /// Dispose, or at once if the constructor fails; callers must dispose it.
    /// </summary>
    public sealed class DefinitionScope : IDisposable
    {
        private readonly Autodesk.Revit.ApplicationServices.Application application;
        private readonly string previousFile;
        private readonly Autodesk.Revit.DB.DefinitionFile? definitionFile;
        public Autodesk.Revit.DB.ExternalDefinition[] Values { get; }
        public DefinitionScope(Autodesk.Revit.DB.Document document)
        {
            application = document.Application;
            previousFile = application.SharedParametersFilename;
            try
            {
                // Family documents use a separate definition file from projects.
                application.SharedParametersFilename = Path.Combine(Root, document.IsFamilyDocument ? "GP-Family-Instance-Parameters.txt" : "GP-Instance-Parameters.txt");
                definitionFile = application.OpenSharedParameterFile() ?? throw new InvalidOperationException("GP parameterdefinities ontbreken.");
                Values = definitionFile.Groups["GP Selection"].Definitions.Cast<Autodesk.Revit.DB.ExternalDefinition>().ToArray();
            }
            catch
            {
                application.SharedParametersFilename = previousFile;
                throw;
            }
        }
        public void Dispose()
        {
            // Keeps the definition file referenced until the scope ends, while its definitions in
            // Values are still being used.
            GC.KeepAlive(definitionFile);
            application.SharedParametersFilename = previousFile;
        }
    }
    public static DefinitionScope OpenDefinitions(Autodesk.Revit.DB.Document document) => new(document);
    public static void EnsureBindings(Autodesk.Revit.DB.Document document)
    {
        using var definitions = OpenDefinitions(document);
        foreach (var definition in definitions.Values)
        {
            // Single throws unless each definition's GUID appears exactly once in the instance
            // list. This applies to the family-document file's definitions too.
            var spec = Instances.Single(x => x.Guid == definition.GUID);
            var element = Autodesk.Revit.DB.SharedParameterElement.Lookup(document, spec.Guid);
            // An existing parameter is never changed here. A different name or data type, a
            // missing instance binding to either category, or not hiding when empty all throw
            // instead.
            if (element != null)
            {
                if (element.Name != spec.Name || !element.GetDefinition().GetDataType().Equals(definition.GetDataType()))
                    throw new InvalidOperationException("Onverenigbare GP parameter: " + spec.Name);
                if (document.ParameterBindings[element.GetDefinition()] is not Autodesk.Revit.DB.InstanceBinding binding ||
                    !binding.Categories.Contains(document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment]) ||
                    !binding.Categories.Contains(document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_DuctAccessory]))
                    throw new InvalidOperationException("GP parameter is niet als instantieparameter gekoppeld: " + spec.Name);
                if (!element.ShouldHideWhenNoValue())
                    throw new InvalidOperationException("GP optionele parameter kan niet leeg blijven in dit project: " + spec.Name + ". Een expliciete parameter-upgrade is vereist.");
            }
            else
            {
                // New bindings always cover both categories and are grouped under Data.
                var categories = document.Application.Create.NewCategorySet();
                categories.Insert(document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment]);
                categories.Insert(document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_DuctAccessory]);
                if (!document.ParameterBindings.Insert(definition,
                        document.Application.Create.NewInstanceBinding(categories), Autodesk.Revit.DB.GroupTypeId.Data))
                    throw new InvalidOperationException("Kan GP parameter niet koppelen: " + spec.Name);
            }
        }
    }
    /// <summary>
    /// True only for the plain Number spec, not for measurable unit types.
    /// </summary>
    public static bool IsEngineeringNumber(Autodesk.Revit.DB.Parameter parameter) =>
        parameter.Definition.GetDataType().Equals(Autodesk.Revit.DB.SpecTypeId.Number);
    public static void ClearOptional(Autodesk.Revit.DB.FamilyInstance instance, IEnumerable<string> names)
    {
        // Duplicate names collapse in the set. Every instance spec left out must exist and be
        // writable, and it is cleared when it holds a value.
        var requested = new HashSet<string>(names);
        foreach (var spec in Instances)
        {
            if (requested.Contains(spec.Name)) continue;
            var param = instance.get_Parameter(spec.Guid) ?? throw new InvalidOperationException("GP instantieparameter ontbreekt: " + spec.Name);
            if (param.IsReadOnly) throw new InvalidOperationException("GP instantieparameter is alleen-lezen: " + spec.Name);
            if (param.HasValue && !param.ClearValue()) throw new InvalidOperationException("Kan oude optionele waarde niet wissen: " + spec.Name);
        }
    }
}
