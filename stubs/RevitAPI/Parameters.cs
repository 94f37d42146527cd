// Stand-in for the Revit API (the host program): parameter definitions, spec and group ids,
// parameters with stored values, shared parameter files and parameter bindings.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>An identifier of a spec, group or unit, compared by its TypeId text.</summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }

        public string TypeId { get; }

        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Number { get; } = new("autodesk.spec:number-2.0.0");
        public static ForgeTypeId Int { get; } = new("autodesk.spec:int-1.0.0");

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
    }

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
}
