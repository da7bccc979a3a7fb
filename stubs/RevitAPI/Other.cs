// Stand-in for the Revit 2027 API: the namespaces beside Autodesk.Revit.DB that the add-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : ElementType
    {
        internal ConnectorProfileType Shape;
        internal override void Save(JsonObject o) { base.Save(o); o["shape"] = Shape.ToString(); }
        internal override void Load(JsonObject o) { base.Load(o); Shape = (ConnectorProfileType)Enum.Parse(typeof(ConnectorProfileType), (string)o["shape"]); }
    }
    /// <summary>A straight duct with a connector at each end; its size and flow are its built-in parameters.</summary>
    public class Duct : MEPCurve
    {
        internal long TypeId, LevelId; internal XYZ Start = XYZ.Zero, End = XYZ.BasisX;
        internal DuctType DuctType => (DuctType)Document.GetElement(new ElementId(TypeId));
        internal override IEnumerable<Slot> Slots()
        {
            var sizes = DuctType.Shape == ConnectorProfileType.Round ? new[] { (BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "Diameter") } : new[] { (BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "Width"), (BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "Height") };
            return sizes.Select(s => new Slot { Key = s.Item1.ToString(), Name = s.Item2, DataType = "LENGTH" })
                .Append(new Slot { Key = BuiltInParameter.RBS_DUCT_FLOW_PARAM.ToString(), Name = "Flow", DataType = "HVAC_AIR_FLOW" });
        }
        internal override Connector[] Ports()
        {
            bool round = DuctType.Shape == ConnectorProfileType.Round;
            double Size(BuiltInParameter p) => Json.Number(Values[p.ToString()]);
            Connector At(int id, XYZ origin, XYZ axis) => new(this, id, Domain.DomainHvac, DuctType.Shape, origin, axis,
                round ? 0 : Size(BuiltInParameter.RBS_CURVE_WIDTH_PARAM), round ? 0 : Size(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM), round ? Size(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) / 2 : 0);
            return new[] { At(0, Start, (Start - End).Normalize()), At(1, End, (End - Start).Normalize()) };
        }
        public static Duct Create(Document document, ElementId ductTypeId, ElementId levelId, Connector startConnector, XYZ endPoint)
        {
            document.Modifying();
            var type = (DuctType)document.GetElement(ductTypeId);
            if (type.Shape != startConnector.Shape) throw new ArgumentException("Het kanaaltype past niet bij de connector.");
            var duct = new Duct { TypeId = ductTypeId.Value, LevelId = levelId.Value, Start = startConnector.Origin, End = endPoint, Name = type.Name, CategoryId = BuiltInCategory.OST_DuctCurves };
            if (type.Shape == ConnectorProfileType.Round) duct.Values[BuiltInParameter.RBS_CURVE_DIAMETER_PARAM.ToString()] = startConnector.Radius * 2;
            else { duct.Values[BuiltInParameter.RBS_CURVE_WIDTH_PARAM.ToString()] = startConnector.Width; duct.Values[BuiltInParameter.RBS_CURVE_HEIGHT_PARAM.ToString()] = startConnector.Height; }
            document.Add(duct);
            duct.Ports()[0].ConnectTo(startConnector);
            return duct;
        }
        internal override void Save(JsonObject o) { base.Save(o); o["type"] = TypeId; o["level"] = LevelId; o["start"] = Json.Point(Start); o["end"] = Json.Point(End); }
        internal override void Load(JsonObject o) { base.Load(o); TypeId = (long)o["type"]; LevelId = (long)o["level"]; Start = Json.Point(o["start"]); End = Json.Point(o["end"]); }
    }
}
namespace Autodesk.Revit.DB.Plumbing { public enum PipeSystemType { UndefinedSystemType, SupplyHydronic, ReturnHydronic, OtherPipe } }
namespace Autodesk.Revit.DB.Structure { public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming } }
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }
    public class Field { public string FieldName { get; internal set; } public Type ValueType { get; internal set; } }
    /// <summary>Schemas are registered for the session; a document that stores entities brings its schemas along.</summary>
    public class Schema
    {
        static readonly Dictionary<Guid, Schema> Registered = new();
        internal Schema(Guid guid, string name, IEnumerable<Field> fields) { GUID = guid; SchemaName = name; Fields = new List<Field>(fields); }
        public Guid GUID { get; }
        public string SchemaName { get; }
        internal List<Field> Fields { get; }
        public static Schema Lookup(Guid guid) { lock (Registered) return Registered.TryGetValue(guid, out var s) ? s : null; }
        internal static Schema Register(Schema s) { lock (Registered) { if (Registered.ContainsKey(s.GUID)) throw new InvalidOperationException("Het schema bestaat al."); Registered.Add(s.GUID, s); } return s; }
        public Field GetField(string name) => Fields.Find(f => f.FieldName == name);
    }
    public class SchemaBuilder
    {
        readonly Guid guid; string name; readonly List<Field> fields = new();
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public void SetSchemaName(string value) => name = value;
        /// <summary>
        /// This setter and SetWriteAccessLevel do nothing in this stub, so no access level is
        /// stored or enforced. In Revit they set who may read and write the schema's entities.
        /// </summary>
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        public void AddSimpleField(string fieldName, Type type)
        {
            // This stub accepts only string fields. Revit also accepts simple fields of types such
            // as int, double, bool, Guid, ElementId and XYZ.
            if (type != typeof(string)) throw new NotSupportedException("Revit stand-in: only text fields.");
            fields.Add(new Field { FieldName = fieldName, ValueType = type });
        }
        public Schema Finish() => Schema.Register(new Schema(guid, name, fields));
    }
    public class Entity
    {
        internal readonly JsonObject Values;
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; Values = new JsonObject(); }
        internal Entity(Schema schema, JsonObject values) { Schema = schema; Values = (JsonObject)values.DeepClone(); }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(Field field, T value) => Values[field.FieldName] = (string)(object)value;
        public T Get<T>(Field field) => (T)(object)(string)Values[field.FieldName];
    }
}
namespace Autodesk.Revit.Creation
{
    public class Document
    {
        readonly DB.Document document;
        internal Document(DB.Document document) { this.document = document; }
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, DB.Structure.StructuralType structuralType)
        {
            document.Modifying();
            if (!symbol.IsActive) throw new InvalidOperationException("Het type is niet actief.");
            return (FamilyInstance)document.Add(new FamilyInstance { SymbolId = symbol.Id.Value, LevelId = level.Id.Value, Point = location, Name = symbol.Name, CategoryId = symbol.CategoryId });
        }
    }
    public class Application
    {
        public CategorySet NewCategorySet() => new();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new(categories);
    }
}
namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>
        /// This stub always returns 2027. In Revit it is the number of the running release.
        /// </summary>
        public string VersionNumber => "2027";
        public string SharedParametersFilename { get; set; } = "";
        public Creation.Application Create { get; } = new();
        public DefinitionFile OpenSharedParameterFile() => File.Exists(SharedParametersFilename) ? DefinitionFile.Read(SharedParametersFilename) : null;
        public DB.Document OpenDocumentFile(string path) => DB.Document.Open(this, path);
        /// <summary>A new project with one level, a view on it and a round and a rectangular duct type.</summary>
        public DB.Document NewProjectDocument(UnitSystem unitSystem)
        {
            // This stub ignores unitSystem and always builds the same contents. Revit builds the
            // new project from its default metric or imperial template, chosen by that argument.
            var document = new DB.Document(this);
            document.OpenTransactions++;
            var level = (Level)document.Add(new Level { Name = "Niveau 0" });
            document.Add(new View { Name = "Niveau 0", LevelId = level.Id.Value });
            document.Add(new DB.Mechanical.DuctType { Name = "Rond", FamilyName = "Round Duct", Shape = ConnectorProfileType.Round });
            document.Add(new DB.Mechanical.DuctType { Name = "Rechthoekig", FamilyName = "Rectangular Duct", Shape = ConnectorProfileType.Rectangular });
            document.OpenTransactions--;
            return document;
        }
    }
}
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    [AttributeUsage(AttributeTargets.Class)] public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { Mode = mode; } public TransactionMode Mode { get; } }
}
namespace Autodesk.Revit.Exceptions { public class OperationCanceledException : ApplicationException { public OperationCanceledException(string message) : base(message) { } } }
