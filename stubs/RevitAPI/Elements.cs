// Stand-in for the Revit API (the host program): element ids, categories, elements, types,
// levels, views, locations, references and element moves. Every change to an element goes
// through its document, which refuses it outside a transaction and records how to undo it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    /// <summary>An element id; two ids with the same value are equal.</summary>
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        private long _value;

        public ElementId(long id) { _value = id; }
        public ElementId(BuiltInParameter parameterId) { _value = (long)parameterId; }
        public ElementId(BuiltInCategory categoryId) { _value = (long)categoryId; }

        public static ElementId InvalidElementId => new(-1);
        public long Value => _value;

        public bool Equals(ElementId other) => other is not null && other._value == _value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => _value.GetHashCode();
        public int CompareTo(ElementId other) => _value.CompareTo(other._value);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => _value.ToString();
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Conduit = -2008132,
        OST_ConduitFitting = -2008128,
        OST_CableTray = -2008130,
        OST_CableTrayFitting = -2008126,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_DuctCurves = -2008000,
        OST_DuctFitting = -2008010,
        OST_ElectricalEquipment = -2001040,
        OST_ElectricalFixtures = -2001060,
        OST_SpecialityEquipment = -2001350,
        OST_GenericModel = -2000151,
        OST_StructuralFraming = -2001320,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_Levels = -2000240,
        OST_CLines = -2000414,
        OST_Materials = -2000700,
        OST_Views = -2000279,
        OST_ProjectInformation = -2003101,
    }

    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, string> Names = new()
        {
            [BuiltInCategory.OST_Conduit] = "Conduits",
            [BuiltInCategory.OST_ConduitFitting] = "Conduit Fittings",
            [BuiltInCategory.OST_CableTray] = "Cable Trays",
            [BuiltInCategory.OST_CableTrayFitting] = "Cable Tray Fittings",
            [BuiltInCategory.OST_PipeCurves] = "Pipes",
            [BuiltInCategory.OST_PipeFitting] = "Pipe Fittings",
            [BuiltInCategory.OST_DuctCurves] = "Ducts",
            [BuiltInCategory.OST_DuctFitting] = "Duct Fittings",
            [BuiltInCategory.OST_ElectricalEquipment] = "Electrical Equipment",
            [BuiltInCategory.OST_ElectricalFixtures] = "Electrical Fixtures",
            [BuiltInCategory.OST_SpecialityEquipment] = "Specialty Equipment",
            [BuiltInCategory.OST_GenericModel] = "Generic Models",
            [BuiltInCategory.OST_StructuralFraming] = "Structural Framing",
            [BuiltInCategory.OST_Floors] = "Floors",
            [BuiltInCategory.OST_Roofs] = "Roofs",
            [BuiltInCategory.OST_Ceilings] = "Ceilings",
            [BuiltInCategory.OST_Levels] = "Levels",
            [BuiltInCategory.OST_CLines] = "Reference Planes",
            [BuiltInCategory.OST_Materials] = "Materials",
            [BuiltInCategory.OST_Views] = "Views",
            [BuiltInCategory.OST_ProjectInformation] = "Project Information",
        };

        private BuiltInCategory _builtInCategory;
        private string _name;

        internal Category(BuiltInCategory builtInCategory)
        {
            _builtInCategory = builtInCategory;
            _name = Names[builtInCategory];
        }

        internal static IEnumerable<BuiltInCategory> All => Names.Keys;

        public string Name => _name;
        public ElementId Id => new(_builtInCategory);
        public BuiltInCategory BuiltInCategory => _builtInCategory;

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);
        public static Category GetCategory(Document document, ElementId categoryId) => document.Settings.Categories.get_Item((BuiltInCategory)categoryId.Value);

        public override string ToString() => _name;
    }

    /// <summary>The document's categories; each document keeps one Category object per category.</summary>
    public class Categories : IEnumerable<Category>
    {
        private Dictionary<BuiltInCategory, Category> _categories;

        internal Categories()
        {
            _categories = Category.All.ToDictionary(c => c, c => new Category(c));
        }

        public int Size => _categories.Count;
        public Category get_Item(BuiltInCategory categoryId) => _categories.TryGetValue(categoryId, out Category c) ? c : null;
        public Category get_Item(string name) => _categories.Values.FirstOrDefault(c => c.Name == name);
        public IEnumerator<Category> GetEnumerator() => _categories.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        private Categories _categories = new();

        internal Settings() { }

        public Categories Categories => _categories;
    }

    /// <summary>
    /// An element of a document. Elements are created by the API's creation methods, or by the
    /// host through the public constructors of the stand-in (the document's saved content).
    /// </summary>
    public class Element
    {
        private ElementId _id;
        private Document _document;
        private string _name;
        private Category _category;
        private ElementId _typeId = ElementId.InvalidElementId;
        private Location _location;
        private List<Parameter> _parameters = new();
        private Dictionary<Guid, Entity> _entities = new();
        private bool _deleted;

        protected Element(Document document, string name, BuiltInCategory category)
        {
            _document = document;
            _name = name;
            _category = category == BuiltInCategory.INVALID ? null : document.Settings.Categories.get_Item(category);
            document.AddElement(this);
        }

        public ElementId Id => _id;
        public Document Document => _document;
        public bool IsValidObject => !_deleted;
        public virtual Category Category => _category;
        public Location Location => _location;

        public virtual string Name
        {
            get => _name;
            set => SetName(value);
        }

        internal void SetId(ElementId id) => _id = id;
        internal void MarkDeleted(bool deleted) => _deleted = deleted;

        internal void SetName(string value)
        {
            string old = _name;
            _document.Change(this, null, () => _name = old);
            _name = value;
        }

        internal void SetLocation(Location location) => _location = location;

        public ElementId GetTypeId() => _typeId;

        public ElementId ChangeTypeId(ElementId typeId)
        {
            if (_document.GetElement(typeId) is not ElementType)
                throw new Exceptions.ArgumentException("The type id is not a type of this document.");
            ElementId old = _typeId;
            _document.Change(this, new ElementId(BuiltInParameter.ELEM_TYPE_PARAM), () => _typeId = old);
            _typeId = typeId;
            OnTypeChanged();
            return _id;
        }

        /// <summary>Used when an element is made: sets the type without recording a change.</summary>
        internal void InitType(ElementId typeId) => _typeId = typeId;

        protected virtual void OnTypeChanged() { }

        #region Parameters

        /// <summary>
        /// Host side: gives the element a parameter with a stored value. The storage type follows
        /// the value (string, double, int or ElementId).
        /// </summary>
        public Parameter AddParameter(string name, object value, Guid? guid = null)
        {
            var parameter = new Parameter(this, new InternalDefinition(name, Parameter.SpecFor(value)), Parameter.StorageFor(value), guid);
            parameter.Store(value);
            _parameters.Add(parameter);
            return parameter;
        }

        /// <summary>Host side: gives the element a built-in parameter with a stored value.</summary>
        public Parameter AddParameter(BuiltInParameter builtIn, object value)
        {
            Parameter parameter = get_Parameter(builtIn) ?? AddBuiltIn(builtIn);
            parameter.Store(value);
            return parameter;
        }

        internal Parameter AddBuiltIn(BuiltInParameter builtIn)
        {
            var parameter = Parameter.CreateBuiltIn(this, builtIn);
            _parameters.Add(parameter);
            return parameter;
        }

        internal void AddParameter(Parameter parameter) => _parameters.Add(parameter);

        /// <summary>Computed, read-only values such as a curve's length; null when not computed.</summary>
        internal virtual object ComputeParameter(BuiltInParameter builtIn) => null;

        internal IEnumerable<Parameter> AllParameters()
        {
            BindingMap bindings = _document.ParameterBindings;
            foreach (SharedParameterElement bound in bindings.BoundTo(this))
            {
                if (!_parameters.Any(p => p.BoundTo == bound.Id))
                    _parameters.Add(Parameter.CreateBound(this, bound));
            }
            return _parameters.Where(p => p.BoundTo == null || bindings.IsBound(this, p.BoundTo));
        }

        public ParameterSet Parameters => new(AllParameters());
        public IList<Parameter> GetOrderedParameters() => AllParameters().ToList();
        public Parameter get_Parameter(BuiltInParameter parameterId) => AllParameters().FirstOrDefault(p => p.BuiltIn == parameterId);
        public Parameter get_Parameter(Guid guid) => AllParameters().FirstOrDefault(p => p.IsShared && p.GUID == guid);
        public Parameter LookupParameter(string name) => AllParameters().FirstOrDefault(p => p.Definition.Name == name);

        #endregion

        #region Extensible storage

        public Entity GetEntity(Schema schema) => _entities.TryGetValue(schema.GUID, out Entity e) ? e.Copy() : new Entity();

        public void SetEntity(Entity entity)
        {
            Guid key = entity.Schema.GUID;
            _entities.TryGetValue(key, out Entity old);
            _document.Change(this, null, () => { if (old is null) _entities.Remove(key); else _entities[key] = old; });
            _entities[key] = entity.Copy();
        }

        #endregion

        /// <summary>
        /// Only a point-located element gets a box here, and that box is its single point;
        /// curve-located elements and those with no location get null. Revit computes the box from
        /// the element's geometry, so curve-based elements such as conduits or pipes also have one
        /// there.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view)
        {
            XYZ point = (_location as LocationPoint)?.Point;
            return point is null ? null : new BoundingBoxXYZ { Min = point, Max = point };
        }

        /// <summary>Elements removed together with this one (instances of a type, types of a family).</summary>
        internal virtual IEnumerable<Element> GetDependents() => Enumerable.Empty<Element>();

        internal virtual void OnDeleted() { }

        public static ChangeType GetChangeTypeElementAddition() => new(ChangeType.Kind.Addition, null);
        public static ChangeType GetChangeTypeParameter(ElementId parameterId) => new(ChangeType.Kind.Parameter, parameterId);
    }

    /// <summary>What an updater trigger watches: added elements, or changes of one parameter.</summary>
    public class ChangeType
    {
        internal enum Kind { Addition, Parameter }

        internal ChangeType(Kind kind, ElementId parameterId)
        {
            ChangeKind = kind;
            ParameterId = parameterId;
        }

        internal Kind ChangeKind { get; }
        internal ElementId ParameterId { get; }
    }

    /// <summary>A type (family symbol, conduit type, ...). Its standard identity parameters start empty.</summary>
    public class ElementType : Element
    {
        private string _familyName;

        protected ElementType(Document document, string name, string familyName, BuiltInCategory category)
            : base(document, name, category)
        {
            _familyName = familyName;
            foreach (BuiltInParameter p in new[]
            {
                BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, BuiltInParameter.ALL_MODEL_MANUFACTURER, BuiltInParameter.ALL_MODEL_MODEL,
                BuiltInParameter.ALL_MODEL_URL, BuiltInParameter.ALL_MODEL_DESCRIPTION, BuiltInParameter.UNIFORMAT_CODE
            })
            {
                AddBuiltIn(p);
            }
        }

        public virtual string FamilyName => _familyName;

        internal override IEnumerable<Element> GetDependents()
            => Document.Elements.Where(e => e is not ElementType && e.GetTypeId() == Id);
    }

    public static class ElementTypePreview
    {
        /// <summary>
        /// ElementType.GetPreviewImage: the stand-in renders no previews, so there is none to give.
        /// (An extension, so that element types themselves do not reference System.Drawing.)
        /// </summary>
        public static System.Drawing.Bitmap GetPreviewImage(this ElementType elementType, System.Drawing.Size size) => null;
    }

    public class Level : Element
    {
        private double _elevation;

        public Level(Document document, string name, double elevation)
            : base(document, name, BuiltInCategory.OST_Levels)
        {
            _elevation = elevation;
        }

        /// <summary>
        /// The elevation is fixed once the level is made in this stub; in Revit, Level.Elevation
        /// can also be set.
        /// </summary>
        public double Elevation => _elevation;
    }

    public class ReferencePlane : Element
    {
        private XYZ _origin;
        private XYZ _normal;

        public ReferencePlane(Document document, string name, XYZ origin, XYZ normal)
            : base(document, name, BuiltInCategory.OST_CLines)
        {
            _origin = origin;
            _normal = normal;
        }

        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(_normal, _origin);
    }

    /// <summary>The project's information element; a project document has exactly one.</summary>
    public class ProjectInfo : Element
    {
        private string _number = "Project Number";

        internal ProjectInfo(Document document) : base(document, "Project Name", BuiltInCategory.OST_ProjectInformation) { }

        public string Number
        {
            get => _number;
            set
            {
                string old = _number;
                Document.Change(this, null, () => _number = old);
                _number = value;
            }
        }
    }

    public class Material : Element
    {
        public Material(Document document, string name) : base(document, name, BuiltInCategory.OST_Materials) { }
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class View : Element
    {
        private ViewDetailLevel _detailLevel = ViewDetailLevel.Coarse;

        public View(Document document, string name) : base(document, name, BuiltInCategory.OST_Views) { }

        public ViewDetailLevel DetailLevel
        {
            get => _detailLevel;
            set
            {
                ViewDetailLevel old = _detailLevel;
                Document.Change(this, null, () => _detailLevel = old);
                _detailLevel = value;
            }
        }
    }

    public abstract class Location
    {
        public virtual bool Move(XYZ translation) => Transform(DB.Transform.CreateTranslation(translation));
        public virtual bool Rotate(Line axis, double angle) => Transform(DB.Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        internal abstract bool Transform(Transform transform);
    }

    public class LocationPoint : Location
    {
        private Element _owner;
        private XYZ _point;
        private double _rotation;

        internal LocationPoint(Element owner, XYZ point)
        {
            _owner = owner;
            _point = point;
        }

        public XYZ Point
        {
            get => _point;
            set => Transform(DB.Transform.CreateTranslation(value - _point));
        }

        /// <summary>The rotation about the vertical axis, in radians.</summary>
        public double Rotation => _rotation;

        internal override bool Transform(Transform transform)
        {
            XYZ oldPoint = _point;
            double oldRotation = _rotation;
            _owner.Document.Change(_owner, null, () => { _point = oldPoint; _rotation = oldRotation; });
            _point = transform.OfPoint(_point);
            XYZ x = transform.OfVector(XYZ.BasisX);
            _rotation = (_rotation + Math.Atan2(x.Y, x.X)) % (2 * Math.PI);
            return true;
        }
    }

    public class LocationCurve : Location
    {
        private Element _owner;
        private Curve _curve;

        internal LocationCurve(Element owner, Curve curve)
        {
            _owner = owner;
            _curve = curve;
        }

        public Curve Curve
        {
            get => _curve;
            set
            {
                Curve old = _curve;
                _owner.Document.Change(_owner, null, () => _curve = old);
                _curve = value;
            }
        }

        internal override bool Transform(Transform transform)
        {
            Curve = _curve.CreateTransformed(transform);
            return true;
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
            => Located(document, elementId).Move(translation);

        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
            => Located(document, elementId).Rotate(axis, angle);

        private static Location Located(Document document, ElementId elementId)
            => document.GetElement(elementId)?.Location
               ?? throw new Exceptions.ArgumentException("The element cannot be moved.");
    }

    public enum ElementReferenceType
    {
        REFERENCE_TYPE_NONE,
        REFERENCE_TYPE_LINEAR,
        REFERENCE_TYPE_SURFACE,
        REFERENCE_TYPE_FOREIGN,
        REFERENCE_TYPE_INSTANCE,
        REFERENCE_TYPE_CUT_EDGE,
        REFERENCE_TYPE_MESH,
    }

    /// <summary>A reference to a whole element, as a pick of an element gives it.</summary>
    public class Reference
    {
        public Reference(Element element)
        {
            ElementId = element.Id;
            ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_INSTANCE;
        }

        public ElementId ElementId { get; }
        public ElementReferenceType ElementReferenceType { get; }
        public XYZ GlobalPoint { get; internal set; }
    }
}
