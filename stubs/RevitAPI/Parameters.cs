// Stand-in for the Revit API (the host program): spec and group ids, built-in parameters,
// parameters with stored values, parameter definitions, the shared parameter file (written to and
// read from disk in Revit's tab-separated form) and parameter bindings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    /// <summary>An identifier of a spec, group or unit, compared by its TypeId text.</summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        private string _typeId;

        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { _typeId = typeId ?? ""; }

        public string TypeId => _typeId;

        public bool Empty() => _typeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other._typeId == _typeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => _typeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => _typeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Number { get; } = new("autodesk.spec:number-2.0.0");
        public static ForgeTypeId Int { get; } = new("autodesk.spec:int-1.0.0");
        public static ForgeTypeId Reference { get; } = new("autodesk.spec:reference-1.0.0");

        public static class String
        {
            public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new("autodesk.spec:spec.bool-1.0.0");
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId IdentityData { get; } = new("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId Geometry { get; } = new("autodesk.parameter.group:geometry-1.0.0");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Inches { get; } = new("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters { get; } = new("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters-1.0.1");
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ELEM_FAMILY_PARAM = -1002002,
        ELEM_TYPE_PARAM = -1002052,
        ELEM_FAMILY_AND_TYPE_PARAM = -1002001,
        SYMBOL_NAME_PARAM = -1002000,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        ALL_MODEL_TYPE_COMMENTS = -1010103,
        ALL_MODEL_MANUFACTURER = -1002003,
        ALL_MODEL_MODEL = -1002004,
        ALL_MODEL_URL = -1002005,
        ALL_MODEL_DESCRIPTION = -1002006,
        UNIFORMAT_CODE = -1002500,
        RBS_CONDUIT_DIAMETER_PARAM = -1140200,
        RBS_CURVE_LENGTH_PARAM = -1140201,
        RBS_REFERENCE_INSULATION_THICKNESS = -1140202,
        RBS_CURVETYPE_DEFAULT_UNION_PARAM = -1140203,
    }

    public abstract class Definition
    {
        private string _name;
        private ForgeTypeId _dataType;
        private ForgeTypeId _groupTypeId;

        protected Definition(string name, ForgeTypeId dataType)
        {
            _name = name;
            _dataType = dataType;
        }

        public string Name => _name;
        public ForgeTypeId GetDataType() => _dataType;
        public virtual ForgeTypeId GetGroupTypeId() => _groupTypeId ?? GroupTypeId.Data;
        internal void SetGroupTypeId(ForgeTypeId groupTypeId) => _groupTypeId = groupTypeId;

        internal abstract bool Matches(Definition other);
    }

    /// <summary>A definition inside a document: a built-in parameter or a parameter element.</summary>
    public class InternalDefinition : Definition
    {
        private BuiltInParameter _builtIn = BuiltInParameter.INVALID;
        private ElementId _id = ElementId.InvalidElementId;

        internal InternalDefinition(string name, ForgeTypeId dataType) : base(name, dataType) { }

        internal InternalDefinition(BuiltInParameter builtIn, string name, ForgeTypeId dataType) : base(name, dataType)
        {
            _builtIn = builtIn;
            _id = new ElementId(builtIn);
        }

        internal InternalDefinition(ParameterElement element, ForgeTypeId dataType) : base(element.Name, dataType)
        {
            _id = element.Id;
        }

        public BuiltInParameter BuiltInParameter => _builtIn;
        public ElementId Id => _id;

        internal override bool Matches(Definition other) => other is InternalDefinition d && (_id.Value != -1 ? d._id == _id : d.Name == Name)
                                                            || other is ExternalDefinition e && Name == e.Name;
    }

    public class Parameter
    {
        private static readonly Dictionary<BuiltInParameter, (string Name, StorageType Storage, ForgeTypeId Spec)> BuiltIns = new()
        {
            [BuiltInParameter.ELEM_FAMILY_PARAM] = ("Family", StorageType.ElementId, SpecTypeId.Reference),
            [BuiltInParameter.ELEM_TYPE_PARAM] = ("Type", StorageType.ElementId, SpecTypeId.Reference),
            [BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM] = ("Family and Type", StorageType.ElementId, SpecTypeId.Reference),
            [BuiltInParameter.SYMBOL_NAME_PARAM] = ("Type Name", StorageType.String, SpecTypeId.String.Text),
            [BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS] = ("Comments", StorageType.String, SpecTypeId.String.Text),
            [BuiltInParameter.ALL_MODEL_TYPE_COMMENTS] = ("Type Comments", StorageType.String, SpecTypeId.String.Text),
            [BuiltInParameter.ALL_MODEL_MANUFACTURER] = ("Manufacturer", StorageType.String, SpecTypeId.String.Text),
            [BuiltInParameter.ALL_MODEL_MODEL] = ("Model", StorageType.String, SpecTypeId.String.Text),
            [BuiltInParameter.ALL_MODEL_URL] = ("URL", StorageType.String, SpecTypeId.String.Text),
            [BuiltInParameter.ALL_MODEL_DESCRIPTION] = ("Description", StorageType.String, SpecTypeId.String.Text),
            [BuiltInParameter.UNIFORMAT_CODE] = ("Assembly Code", StorageType.String, SpecTypeId.String.Text),
            [BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM] = ("Diameter(Trade Size)", StorageType.Double, SpecTypeId.Length),
            [BuiltInParameter.RBS_CURVE_LENGTH_PARAM] = ("Length", StorageType.Double, SpecTypeId.Length),
            [BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS] = ("Insulation Thickness", StorageType.Double, SpecTypeId.Length),
            [BuiltInParameter.RBS_CURVETYPE_DEFAULT_UNION_PARAM] = ("Union", StorageType.ElementId, SpecTypeId.Reference),
        };

        private Element _element;
        private Definition _definition;
        private StorageType _storageType;
        private bool _isShared;
        private Guid _guid;
        private ElementId _boundTo;
        private bool _hasValue;
        private int _integer;
        private double _double;
        private string _string;
        private ElementId _elementId = ElementId.InvalidElementId;

        internal Parameter(Element element, Definition definition, StorageType storageType, Guid? guid = null)
        {
            _element = element;
            _definition = definition;
            _storageType = storageType;
            _isShared = guid.HasValue;
            _guid = guid ?? Guid.Empty;
        }

        internal static Parameter CreateBuiltIn(Element element, BuiltInParameter builtIn)
        {
            var (name, storage, spec) = BuiltIns[builtIn];
            return new Parameter(element, new InternalDefinition(builtIn, name, spec), storage);
        }

        internal static Parameter CreateBound(Element element, SharedParameterElement source)
        {
            InternalDefinition definition = source.GetDefinition();
            return new Parameter(element, definition, StorageFor(definition.GetDataType()), source.GuidValue) { _boundTo = source.Id };
        }

        internal static StorageType StorageFor(object value) => value switch
        {
            string => StorageType.String,
            double => StorageType.Double,
            int or bool => StorageType.Integer,
            ElementId => StorageType.ElementId,
            _ => throw new System.ArgumentException("A parameter value is a string, double, int or ElementId.")
        };

        internal static StorageType StorageFor(ForgeTypeId spec)
            => spec == SpecTypeId.String.Text ? StorageType.String
             : spec == SpecTypeId.Int || spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer
             : spec == SpecTypeId.Reference ? StorageType.ElementId
             : StorageType.Double;

        internal static ForgeTypeId SpecFor(object value) => value switch
        {
            string => SpecTypeId.String.Text,
            double => SpecTypeId.Length,
            bool => SpecTypeId.Boolean.YesNo,
            int => SpecTypeId.Int,
            _ => SpecTypeId.Reference
        };

        public Element Element => _element;
        public Definition Definition => _definition;
        public StorageType StorageType => _storageType;
        public bool IsShared => _isShared;
        public Guid GUID => _isShared ? _guid : throw new Exceptions.InvalidOperationException("The parameter is not shared.");
        public bool HasValue => Computed() is not null || _hasValue;
        public bool UserModifiable => !IsReadOnly;
        public bool IsReadOnly => Computed() is not null;
        public ElementId Id => (_definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
        internal BuiltInParameter BuiltIn => (_definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
        internal ElementId BoundTo => _boundTo;

        private object Computed() => BuiltIn == BuiltInParameter.INVALID ? null : _element.ComputeParameter(BuiltIn);

        private object Value => Computed() ?? (_storageType switch
        {
            StorageType.Integer => _integer,
            StorageType.Double => _double,
            StorageType.String => _string,
            StorageType.ElementId => _elementId,
            _ => null
        });

        public string AsString() => _storageType == StorageType.String ? (string)Value : null;
        public double AsDouble() => _storageType == StorageType.Double ? (double)Value : 0;
        public int AsInteger() => _storageType == StorageType.Integer ? (int)Value : 0;
        public ElementId AsElementId() => _storageType == StorageType.ElementId ? (ElementId)Value : ElementId.InvalidElementId;
        public string AsValueString() => ValueText.Format(_storageType, _definition.GetDataType(), Value, _element.Document);

        public bool Set(string value) => Assign(StorageType.String, value);
        public bool Set(double value) => Assign(StorageType.Double, value);
        public bool Set(int value) => Assign(StorageType.Integer, value);
        public bool Set(ElementId value) => Assign(StorageType.ElementId, value);

        public bool SetValueString(string text)
        {
            if (!ValueText.TryParse(_storageType, _definition.GetDataType(), text, _element.Document, out object value))
                return false;
            return Assign(_storageType, value);
        }

        private bool Assign(StorageType storage, object value)
        {
            if (storage != _storageType)
                throw new Exceptions.InvalidOperationException($"The parameter {_definition.Name} does not store a {storage} value.");
            if (IsReadOnly)
                throw new Exceptions.InvalidOperationException($"The parameter {_definition.Name} is read-only.");
            object old = _hasValue ? Value : null;
            _element.Document.Change(_element, Id, () => { if (old is null) _hasValue = false; else Store(old); });
            Store(value);
            return true;
        }

        /// <summary>Stores a value without recording a change (host side and undo).</summary>
        internal void Store(object value)
        {
            switch (value)
            {
                case string s: _string = s; break;
                case double d: _double = d; break;
                case int i: _integer = i; break;
                case bool b: _integer = b ? 1 : 0; break;
                case ElementId id: _elementId = id; break;
                case null: _hasValue = false; return;
            }
            _hasValue = true;
        }

        internal object StoredValue => _hasValue ? Value : null;
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _parameters;

        internal ParameterSet(IEnumerable<Parameter> parameters) => _parameters = parameters.ToList();

        public int Size => _parameters.Count;
        public bool IsEmpty => _parameters.Count == 0;
        public IEnumerator<Parameter> GetEnumerator() => _parameters.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Parameter values as text: lengths in feet and inches (or millimetres in a metric
    /// document), yes/no as Yes and No, element ids as the element's name.
    /// </summary>
    internal static class ValueText
    {
        public static string Format(StorageType storage, ForgeTypeId spec, object value, Document document)
        {
            switch (storage)
            {
                case StorageType.String:
                    return (string)value;
                case StorageType.Integer:
                    return spec == SpecTypeId.Boolean.YesNo ? ((int)value != 0 ? "Yes" : "No") : ((int)value).ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    Element element = document.GetElement((ElementId)value);
                    return element is FamilySymbol symbol ? $"{symbol.FamilyName}: {symbol.Name}" : element?.Name ?? "";
                case StorageType.Double when spec == SpecTypeId.Length:
                    double feet = (double)value;
                    if (document.DisplayUnitSystem == DisplayUnit.METRIC)
                        return Number(feet * 304.8) + " mm";
                    return Number(Math.Round(feet * 12, 6)) + "\"";
                case StorageType.Double:
                    return Number((double)value);
                default:
                    return null;
            }
        }

        private static string Number(double value) => Math.Round(value, 6).ToString(CultureInfo.InvariantCulture);

        private static readonly Regex FeetAndInches = new(@"^\s*(?:(-?[\d.]+)\s*')?\s*-?\s*(?:([\d.]+)(?:\s+(\d+)/(\d+))?\s*"")?\s*$");

        /// <summary>Reads the text as a value of the spec; false when it cannot be read.</summary>
        public static bool TryParse(StorageType storage, ForgeTypeId spec, string text, Document document, out object value)
        {
            value = null;
            text = text?.Trim() ?? "";
            switch (storage)
            {
                case StorageType.String:
                    value = text;
                    return true;
                case StorageType.Integer:
                    if (spec == SpecTypeId.Boolean.YesNo && (text == "Yes" || text == "No"))
                        value = text == "Yes" ? 1 : 0;
                    else if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                        value = i;
                    return value is not null;
                case StorageType.Double when spec == SpecTypeId.Length:
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double bare))
                        value = document.DisplayUnitSystem == DisplayUnit.METRIC ? bare / 304.8 : bare;
                    else if (text.EndsWith("mm") && double.TryParse(text[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double mm))
                        value = mm / 304.8;
                    else if (FeetAndInches.Match(text) is { Success: true } m && (m.Groups[1].Success || m.Groups[2].Success))
                    {
                        double feet = m.Groups[1].Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                        double inches = m.Groups[2].Success ? double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
                        if (m.Groups[3].Success)
                            inches += double.Parse(m.Groups[3].Value) / double.Parse(m.Groups[4].Value);
                        value = feet + Math.Sign(feet == 0 ? 1 : feet) * inches / 12;
                    }
                    return value is not null;
                case StorageType.Double:
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        value = d;
                    return value is not null;
                default:
                    return false;
            }
        }
    }

    #region Shared parameters

    /// <summary>The options a shared parameter definition is created from.</summary>
    public class ExternalDefinitionCreationOptions
    {
        private readonly ForgeTypeId _type;

        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            _type = dataType;
        }

        public string Name { get; set; }
        public Guid GUID { get; set; } = Guid.NewGuid();
        public string Description { get; set; } = "";
        public bool UserModifiable { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool HideWhenNoValue { get; set; }

        public ForgeTypeId GetDataType() => _type;
    }

    /// <summary>A definition of the shared parameter file.</summary>
    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(DefinitionGroup group, ExternalDefinitionCreationOptions options) : base(options.Name, options.GetDataType())
        {
            OwnerGroup = group;
            GUID = options.GUID;
            Description = options.Description ?? "";
            Visible = options.Visible;
            UserModifiable = options.UserModifiable;
            HideWhenNoValue = options.HideWhenNoValue;
        }

        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
        public string Description { get; }
        public bool Visible { get; }
        public bool UserModifiable { get; }
        public bool HideWhenNoValue { get; }

        internal override bool Matches(Definition other) => other is ExternalDefinition e ? e.GUID == GUID : other.Matches(this);
    }

    /// <summary>
    /// A shared parameter file. Opening reads it from disk; every created group or definition
    /// writes the whole file back at once.
    /// </summary>
    public class DefinitionFile
    {
        private static readonly Dictionary<string, ForgeTypeId> OldDataTypes = new()
        {
            ["TEXT"] = SpecTypeId.String.Text,
            ["LENGTH"] = SpecTypeId.Length,
            ["NUMBER"] = SpecTypeId.Number,
            ["INTEGER"] = SpecTypeId.Int,
            ["YESNO"] = SpecTypeId.Boolean.YesNo,
        };

        internal DefinitionFile(string filename)
        {
            Filename = filename;
            Groups = new DefinitionGroups(this);
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        /// <summary>Null when the file cannot be read as a shared parameter file.</summary>
        internal static DefinitionFile Read(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                return null;
            var file = new DefinitionFile(filename);
            var groupsById = new Dictionary<string, DefinitionGroup>();
            foreach (string line in File.ReadAllLines(filename))
            {
                string[] f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length >= 3)
                {
                    groupsById[f[1]] = file.Groups.Add(f[2]);
                }
                else if (f[0] == "PARAM" && f.Length >= 7)
                {
                    if (!Guid.TryParse(f[1], out Guid guid) || !groupsById.TryGetValue(f[5], out DefinitionGroup group))
                        return null;
                    ForgeTypeId type = OldDataTypes.TryGetValue(f[3], out ForgeTypeId old) ? old : new ForgeTypeId(f[3]);
                    group.Definitions.Add(new ExternalDefinitionCreationOptions(f[2], type)
                    {
                        GUID = guid,
                        Visible = f[6] == "1",
                        Description = f.Length > 7 ? f[7] : "",
                        UserModifiable = f.Length <= 8 || f[8] == "1",
                        HideWhenNoValue = f.Length > 9 && f[9] == "1",
                    });
                }
                else if (line.Length > 0 && !line.StartsWith("#") && !line.StartsWith("*") && f[0] != "META")
                {
                    return null;
                }
            }
            return file;
        }

        internal void Write()
        {
            var lines = new List<string>
            {
                "# This is a Revit shared parameter file.",
                "# Do not edit manually.",
                "*META\tVERSION\tMINVERSION",
                "META\t2\t1",
                "*GROUP\tID\tNAME",
            };
            List<DefinitionGroup> groups = Groups.ToList();
            lines.AddRange(groups.Select((g, i) => $"GROUP\t{i + 1}\t{g.Name}"));
            lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            for (int i = 0; i < groups.Count; i++)
            {
                lines.AddRange(groups[i].Definitions.Cast<ExternalDefinition>().Select(d =>
                    $"PARAM\t{d.GUID}\t{d.Name}\t{d.GetDataType().TypeId}\t\t{i + 1}\t{(d.Visible ? 1 : 0)}\t{d.Description}\t{(d.UserModifiable ? 1 : 0)}\t{(d.HideWhenNoValue ? 1 : 0)}"));
            }
            File.WriteAllLines(Filename, lines);
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _groups = new();

        internal DefinitionGroups(DefinitionFile file) => _file = file;

        public int Size => _groups.Count;
        public bool IsEmpty => _groups.Count == 0;
        public DefinitionGroup get_Item(string name) => _groups.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null)
                throw new Exceptions.ArgumentException($"The group {name} already exists.");
            DefinitionGroup group = Add(name);
            _file.Write();
            return group;
        }

        internal DefinitionGroup Add(string name)
        {
            var group = new DefinitionGroup(_file, name);
            _groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name)
        {
            Name = name;
            Definitions = new Definitions(file, this);
        }

        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _file;
        private readonly DefinitionGroup _group;
        private readonly List<Definition> _definitions = new();

        internal Definitions(DefinitionFile file, DefinitionGroup group)
        {
            _file = file;
            _group = group;
        }

        public int Size => _definitions.Count;
        public bool IsEmpty => _definitions.Count == 0;
        public Definition get_Item(string name) => _definitions.FirstOrDefault(d => d.Name == name);
        public bool Contains(Definition definition) => _definitions.Contains(definition);

        /// <summary>Refuses a name already in the group or a GUID already in the file.</summary>
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (get_Item(options.Name) != null)
                throw new Exceptions.ArgumentException($"A definition named {options.Name} already exists in the group.");
            if (_file.Groups.SelectMany(g => g.Definitions).Cast<ExternalDefinition>().Any(d => d.GUID == options.GUID))
                throw new Exceptions.ArgumentException($"A definition with the GUID {options.GUID} already exists in the file.");
            Definition definition = Add(options);
            _file.Write();
            return definition;
        }

        internal Definition Add(ExternalDefinitionCreationOptions options)
        {
            var definition = new ExternalDefinition(_group, options);
            _definitions.Add(definition);
            return definition;
        }

        public IEnumerator<Definition> GetEnumerator() => _definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    #endregion

    #region Bindings

    public class CategorySet : IEnumerable<Category>
    {
        private List<Category> _categories = new();

        public int Size => _categories.Count;
        public bool IsEmpty => _categories.Count == 0;
        public bool Contains(Category category) => _categories.Any(c => c.Id == category?.Id);

        public bool Insert(Category category)
        {
            if (category is null || Contains(category)) return false;
            _categories.Add(category);
            return true;
        }

        public IEnumerator<Category> GetEnumerator() => _categories.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding
    {
    }

    public abstract class ElementBinding : Binding
    {
        private CategorySet _categories;

        protected ElementBinding(CategorySet categories) => _categories = categories ?? new CategorySet();

        public CategorySet Categories
        {
            get => _categories;
            set => _categories = value;
        }
    }

    /// <summary>Binds a parameter to the instances of the categories.</summary>
    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding() : base(null) { }
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>Binds a parameter to the types of the categories.</summary>
    public class TypeBinding : ElementBinding
    {
        public TypeBinding() : base(null) { }
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>
    /// The document's parameter bindings, keyed by the parameters' internal definitions.
    /// Binding a shared (external) definition makes its SharedParameterElement first.
    /// </summary>
    public class BindingMap
    {
        private Document _document;
        private List<KeyValuePair<SharedParameterElement, ElementBinding>> _bindings = new();

        internal BindingMap(Document document) => _document = document;

        public int Size => _bindings.Count;
        public bool IsEmpty => _bindings.Count == 0;

        public bool Insert(Definition key, Binding item) => Insert(key, item, GroupTypeId.Data);

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (item is not ElementBinding binding)
                throw new Exceptions.ArgumentException("The binding is not an instance or type binding.");
            SharedParameterElement element = Resolve(key, create: true);
            if (element is null || _bindings.Any(b => b.Key == element))
                return false;
            var entry = new KeyValuePair<SharedParameterElement, ElementBinding>(element, binding);
            _document.Change(null, null, () => _bindings.Remove(entry));
            _bindings.Add(entry);
            return true;
        }

        public bool Remove(Definition key)
        {
            SharedParameterElement element = Resolve(key, create: false);
            int index = _bindings.FindIndex(b => b.Key == element);
            if (index < 0)
                return false;
            var entry = _bindings[index];
            _document.Change(null, null, () => _bindings.Insert(index, entry));
            _bindings.RemoveAt(index);
            return true;
        }

        public bool Contains(Definition key) => Resolve(key, create: false) is SharedParameterElement e && _bindings.Any(b => b.Key == e);
        public Binding get_Item(Definition key) => _bindings.FirstOrDefault(b => b.Key == Resolve(key, create: false)).Value;

        public DefinitionBindingMapIterator ForwardIterator() => new(_bindings.Select(b => new KeyValuePair<Definition, Binding>(b.Key.GetDefinition(), b.Value)).ToList());

        private SharedParameterElement Resolve(Definition key, bool create)
        {
            switch (key)
            {
                case ExternalDefinition external:
                    SharedParameterElement found = SharedParameterElement.Lookup(_document, external.GUID);
                    if (found is null && create)
                    {
                        _document.RequireTransaction();
                        found = new SharedParameterElement(_document, external);
                    }
                    return found;
                case InternalDefinition internalDefinition:
                    return _document.GetElement(internalDefinition.Id) as SharedParameterElement;
                default:
                    return null;
            }
        }

        internal IEnumerable<SharedParameterElement> BoundTo(Element element)
            => _bindings.Where(b => Covers(b.Value, element)).Select(b => b.Key);

        internal bool IsBound(Element element, ElementId parameterElementId)
            => _bindings.Any(b => b.Key.Id == parameterElementId && Covers(b.Value, element));

        private static bool Covers(ElementBinding binding, Element element)
            => element.Category is Category category && binding.Categories.Contains(category)
               && (binding is TypeBinding) == (element is ElementType);
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _entries;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> entries) => _entries = entries;

        public void Reset() => _index = -1;
        public bool MoveNext() => ++_index < _entries.Count;
        public Definition Key => _entries[_index].Key;
        public object Current => _entries[_index].Value;
    }

    public class ParameterElement : Element
    {
        internal ParameterElement(Document document, string name) : base(document, name, BuiltInCategory.INVALID) { }
    }

    /// <summary>A shared parameter as it exists in a document, found by its GUID.</summary>
    public class SharedParameterElement : ParameterElement
    {
        private Guid _guid;
        private ForgeTypeId _dataType;
        private bool _hideWhenNoValue;

        internal SharedParameterElement(Document document, ExternalDefinition definition) : base(document, definition.Name)
        {
            _guid = definition.GUID;
            _dataType = definition.GetDataType();
            _hideWhenNoValue = definition.HideWhenNoValue;
        }

        public Guid GuidValue => _guid;
        public bool ShouldHideWhenNoValue() => _hideWhenNoValue;
        public InternalDefinition GetDefinition() => new(this, _dataType);

        public static SharedParameterElement Lookup(Document document, Guid guid)
            => document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e._guid == guid);
    }

    #endregion
}
