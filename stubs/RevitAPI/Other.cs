// Stand-in for the Revit 2027 API: the namespaces beside Autodesk.Revit.DB that the add-in calls.
// Members whose model behaviour is not written yet throw NotSupportedException.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : ElementType { }
    public class Duct : MEPCurve
    {
        public static Duct Create(Document document, ElementId ductTypeId, ElementId levelId, Connector startConnector, XYZ endPoint) => throw Unfinished.Member("Duct.Create");
    }
}
namespace Autodesk.Revit.DB.Plumbing { public enum PipeSystemType { UndefinedSystemType, SupplyHydronic, ReturnHydronic, OtherPipe } }
namespace Autodesk.Revit.DB.Structure { public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming } }
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }
    public class Field { public string FieldName { get; set; } public Type ValueType { get; set; } }
    public class Schema
    {
        static readonly Dictionary<Guid, Schema> Registered = new();
        internal Schema(Guid guid, string name, IEnumerable<Field> fields) { GUID = guid; SchemaName = name; Fields = new List<Field>(fields); }
        public Guid GUID { get; }
        public string SchemaName { get; }
        internal List<Field> Fields { get; }
        public static Schema Lookup(Guid guid) => Registered.TryGetValue(guid, out var s) ? s : null;
        internal static Schema Register(Schema s) { Registered.Add(s.GUID, s); return s; }
        public Field GetField(string name) => Fields.Find(f => f.FieldName == name);
    }
    public class SchemaBuilder
    {
        readonly Guid guid; string name; readonly List<Field> fields = new();
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public void SetSchemaName(string value) => name = value;
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        public void AddSimpleField(string fieldName, Type type) => fields.Add(new Field { FieldName = fieldName, ValueType = type });
        public Schema Finish() => Schema.Register(new Schema(guid, name, fields));
    }
    public class Entity
    {
        readonly Dictionary<string, object> values = new();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(Field field, T value) => values[field.FieldName] = value;
        public T Get<T>(Field field) => values.TryGetValue(field.FieldName, out var v) ? (T)v : default;
    }
}
namespace Autodesk.Revit.Creation
{
    public class Document
    {
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, DB.Structure.StructuralType structuralType) => throw Unfinished.Member("NewFamilyInstance");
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
        public string VersionNumber => "2027";
        public string SharedParametersFilename { get; set; } = "";
        public Creation.Application Create { get; } = new();
        public DefinitionFile OpenSharedParameterFile() => throw Unfinished.Member("Application.OpenSharedParameterFile");
        public DB.Document OpenDocumentFile(string path) => throw Unfinished.Member("Application.OpenDocumentFile");
        public DB.Document NewProjectDocument(UnitSystem unitSystem) => throw Unfinished.Member("Application.NewProjectDocument");
    }
}
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    [AttributeUsage(AttributeTargets.Class)] public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { Mode = mode; } public TransactionMode Mode { get; } }
}
namespace Autodesk.Revit.Exceptions { public class OperationCanceledException : ApplicationException { public OperationCanceledException(string message) : base(message) { } } }
