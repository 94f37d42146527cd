// Stand-in for the Revit API (the host program): extensible storage schemas (one registry per
// session) and the entities elements carry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        private string _fieldName;
        private Type _valueType;

        internal Field(string fieldName, Type valueType)
        {
            _fieldName = fieldName;
            _valueType = valueType;
        }

        public string FieldName => _fieldName;
        public Type ValueType => _valueType;
    }

    public class FieldBuilder
    {
        internal FieldBuilder(Field field) => Field = field;

        internal Field Field { get; }
    }

    public class Schema
    {
        private static readonly List<Schema> Registry = new();

        private Guid _guid;
        private string _schemaName;
        private string _vendorId;
        private AccessLevel _readAccessLevel;
        private AccessLevel _writeAccessLevel;
        private List<Field> _fields;

        internal Schema(Guid guid, string name, string vendorId, AccessLevel read, AccessLevel write, List<Field> fields)
        {
            _guid = guid;
            _schemaName = name;
            _vendorId = vendorId;
            _readAccessLevel = read;
            _writeAccessLevel = write;
            _fields = fields;
        }

        public Guid GUID => _guid;
        public string SchemaName => _schemaName;
        public string VendorId => _vendorId;
        public AccessLevel ReadAccessLevel => _readAccessLevel;
        public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);

        public static Schema Lookup(Guid guid)
        {
            lock (Registry) return Registry.FirstOrDefault(s => s._guid == guid);
        }

        public static IList<Schema> ListSchemas()
        {
            lock (Registry) return Registry.ToList();
        }

        internal static void Register(Schema schema)
        {
            lock (Registry)
            {
                if (Registry.Any(s => s._guid == schema._guid))
                    throw new Exceptions.InvalidOperationException($"A schema with the GUID {schema._guid} already exists.");
                Registry.Add(schema);
            }
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private string _name;
        private string _vendorId;
        private AccessLevel _read = AccessLevel.Public;
        private AccessLevel _write = AccessLevel.Public;
        private readonly List<Field> _fields = new();

        public SchemaBuilder(Guid guid) => _guid = guid;

        public SchemaBuilder SetSchemaName(string schemaName) { _name = schemaName; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { _vendorId = vendorId; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { _read = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { _write = level; return this; }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (_fields.Any(f => f.FieldName == fieldName))
                throw new Exceptions.ArgumentException($"The field {fieldName} already exists.");
            var field = new Field(fieldName, fieldType);
            _fields.Add(field);
            return new FieldBuilder(field);
        }

        /// <summary>Registers the schema for the session; a vendor-level schema needs a vendor id.</summary>
        public Schema Finish()
        {
            if (string.IsNullOrEmpty(_name))
                throw new Exceptions.InvalidOperationException("The schema has no name.");
            if ((_read == AccessLevel.Vendor || _write == AccessLevel.Vendor) && string.IsNullOrEmpty(_vendorId))
                throw new Exceptions.InvalidOperationException("A vendor access level needs a vendor id.");
            var schema = new Schema(_guid, _name, _vendorId, _read, _write, _fields.ToList());
            Schema.Register(schema);
            return schema;
        }
    }

    /// <summary>The values of one schema's fields on an element. A default entity is not valid.</summary>
    public class Entity
    {
        private Schema _schema;
        private Dictionary<string, object> _values = new();

        public Entity() { }
        public Entity(Schema schema) => _schema = schema;
        public Entity(Guid guid) => _schema = Schema.Lookup(guid) ?? throw new Exceptions.ArgumentException("No schema has that GUID.");

        public Schema Schema => _schema;
        public bool IsValid() => _schema != null;

        public void Set<FieldType>(string fieldName, FieldType value) => Set(Require(fieldName), value);

        public void Set<FieldType>(Field field, FieldType value)
        {
            if (field.ValueType != typeof(FieldType))
                throw new Exceptions.ArgumentException($"The field {field.FieldName} holds {field.ValueType.Name} values.");
            _values[field.FieldName] = value;
        }

        public FieldType Get<FieldType>(string fieldName) => Get<FieldType>(Require(fieldName));

        public FieldType Get<FieldType>(Field field)
            => _values.TryGetValue(field.FieldName, out object value) ? (FieldType)value : default;

        private Field Require(string fieldName)
            => _schema?.GetField(fieldName) ?? throw new Exceptions.ArgumentException($"The schema has no field {fieldName}.");

        internal Entity Copy() => new() { _schema = _schema, _values = new Dictionary<string, object>(_values) };
    }
}
