// Stand-in for the Revit API (the host program): MEP curves (conduits, pipes, ducts, cable trays)
// as lines with an end connector at each end, fittings' connectors, connections between them, and
// the document's creation methods (family instances, union fittings).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid, End, Curve, Physical, Logical }

    public interface IConnector
    {
        XYZ Origin { get; }
        ConnectorSet AllRefs { get; }
    }

    /// <summary>
    /// A connector of a curve's end (it follows the curve) or of a fitting (placed relative to the
    /// fitting's location). Connections are kept on both connectors.
    /// </summary>
    public class Connector : IConnector
    {
        private Element _owner;
        private int _id;
        private XYZ _offset;
        private List<Connector> _refs = new();

        internal Connector(Element owner, int id, XYZ offset)
        {
            _owner = owner;
            _id = id;
            _offset = offset;
        }

        public int Id => _id;
        public Element Owner => _owner;
        /// <summary>
        /// This stub always reports End, whereas Revit reports each connector's own type, such as
        /// Curve or Physical.
        /// </summary>
        public ConnectorType ConnectorType => ConnectorType.End;
        public bool IsConnected => _refs.Count > 0;
        public ConnectorSet AllRefs => new(_refs);

        public XYZ Origin
        {
            get
            {
                if (_owner.Location is LocationCurve curve)
                    return curve.Curve.GetEndPoint(_id);
                // For a fitting, this stub adds the stored offset to the location point without
                // turning it by the instance's rotation, whereas in Revit a fitting's connector
                // moves and turns with the instance's transform.
                return ((LocationPoint)_owner.Location).Point + _offset;
            }
        }

        public bool IsConnectedTo(Connector other) => _refs.Contains(other);

        public void ConnectTo(Connector other)
        {
            if (other == this || other._owner == _owner)
                throw new Exceptions.ArgumentException("A connector cannot be connected to its own element.");
            if (IsConnectedTo(other))
                throw new Exceptions.InvalidOperationException("The connectors are already connected.");
            _owner.Document.Change(_owner, null, () => { _refs.Remove(other); other._refs.Remove(this); });
            _refs.Add(other);
            other._refs.Add(this);
        }

        public void DisconnectFrom(Connector other)
        {
            if (!IsConnectedTo(other))
                throw new Exceptions.InvalidOperationException("The connectors are not connected.");
            _owner.Document.Change(_owner, null, () => { _refs.Add(other); other._refs.Add(this); });
            _refs.Remove(other);
            other._refs.Remove(this);
        }
    }

    public class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> _connectors;

        internal ConnectorSet(IEnumerable<Connector> connectors) => _connectors = connectors.ToList();

        public int Size => _connectors.Count;
        public bool IsEmpty => _connectors.Count == 0;
        public bool Contains(Connector connector) => _connectors.Contains(connector);
        public IEnumerator<Connector> GetEnumerator() => _connectors.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConnectorManager
    {
        private Element _owner;
        private List<Connector> _connectors = new();

        internal ConnectorManager(Element owner) => _owner = owner;

        public Element Owner => _owner;
        public ConnectorSet Connectors => new(_connectors);
        public ConnectorSet UnusedConnectors => new(_connectors.Where(c => !c.IsConnected));
        public Connector Lookup(int index) => _connectors.FirstOrDefault(c => c.Id == index);

        /// <summary>Host side: a connector of a fitting, at the offset from the fitting's location.</summary>
        public Connector AddConnector(XYZ offset)
        {
            var connector = new Connector(_owner, _connectors.Count, offset);
            _connectors.Add(connector);
            return connector;
        }

        internal void DisconnectAll()
        {
            foreach (Connector connector in _connectors)
                foreach (Connector other in connector.AllRefs)
                    connector.DisconnectFrom(other);
        }
    }

    public class MEPModel
    {
        private ConnectorManager _connectorManager;

        internal MEPModel(Element owner) => _connectorManager = new ConnectorManager(owner);

        public ConnectorManager ConnectorManager => _connectorManager;
    }

    /// <summary>A type of MEP curve; its Union parameter is the fitting placed between two of its segments.</summary>
    public class MEPCurveType : ElementType
    {
        public MEPCurveType(Document document, string name, BuiltInCategory category)
            : base(document, name, Category.GetCategory(document, category).Name, category)
        {
            AddBuiltIn(BuiltInParameter.RBS_CURVETYPE_DEFAULT_UNION_PARAM);
        }

        public FamilySymbol Union => Document.GetElement(get_Parameter(BuiltInParameter.RBS_CURVETYPE_DEFAULT_UNION_PARAM).AsElementId()) as FamilySymbol;

        /// <summary>Host side: sets the union fitting without a transaction.</summary>
        public void SetUnion(FamilySymbol union) => get_Parameter(BuiltInParameter.RBS_CURVETYPE_DEFAULT_UNION_PARAM).Store(union.Id);
    }

    /// <summary>
    /// A straight MEP segment: a line with an end connector at each end. Round segments
    /// (conduits, pipes) have a diameter; rectangular ones (ducts, trays) a width and height.
    /// </summary>
    public class MEPCurve : Element
    {
        private ConnectorManager _connectorManager;
        private ElementId _levelId;
        private bool _round;
        private double _diameter, _width, _height;

        protected MEPCurve(Document document, ElementId typeId, XYZ start, XYZ end, ElementId levelId, BuiltInCategory category, bool round)
            : base(document, null, category)
        {
            InitType(typeId);
            _levelId = levelId ?? ElementId.InvalidElementId;
            _round = round;
            SetLocation(new LocationCurve(this, Line.CreateBound(start, end)));
            _connectorManager = new ConnectorManager(this);
            _connectorManager.AddConnector(XYZ.Zero);
            _connectorManager.AddConnector(XYZ.Zero);
            AddBuiltIn(BuiltInParameter.RBS_CURVE_LENGTH_PARAM);
            AddBuiltIn(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        }

        public override string Name
        {
            get => Document.GetElement(GetTypeId())?.Name;
            set => throw new Exceptions.InvalidOperationException("The name of a segment is its type's name.");
        }

        public ConnectorManager ConnectorManager => _connectorManager;
        public ElementId LevelId => _levelId;

        public virtual double Diameter
        {
            get => _round ? _diameter : throw new Exceptions.InvalidOperationException("The segment is not round.");
            set
            {
                double old = Resize(_round, _diameter);
                Document.Change(this, null, () => _diameter = old);
                _diameter = value;
            }
        }

        public double Width
        {
            get => !_round ? _width : throw new Exceptions.InvalidOperationException("The segment is round.");
            set
            {
                double old = Resize(!_round, _width);
                Document.Change(this, null, () => _width = old);
                _width = value;
            }
        }

        public double Height
        {
            get => !_round ? _height : throw new Exceptions.InvalidOperationException("The segment is round.");
            set
            {
                double old = Resize(!_round, _height);
                Document.Change(this, null, () => _height = old);
                _height = value;
            }
        }

        private static double Resize(bool allowed, double current)
            => allowed ? current : throw new Exceptions.InvalidOperationException("The segment has no such size.");

        /// <summary>Host side: the segment's size without a transaction.</summary>
        internal void InitSize(double diameterOrWidth, double height)
        {
            if (_round) _diameter = diameterOrWidth;
            else { _width = diameterOrWidth; _height = height; }
        }

        internal override object ComputeParameter(BuiltInParameter builtIn) => builtIn switch
        {
            BuiltInParameter.RBS_CURVE_LENGTH_PARAM => ((LocationCurve)Location).Curve.Length,
            BuiltInParameter.ELEM_TYPE_PARAM or BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM => GetTypeId(),
            _ => null
        };

        /// <summary>
        /// This stub ignores the view argument and gives the box around the two end points, widened
        /// on every axis by half the diameter (round) or half the larger of width and height. Revit
        /// instead takes the box from the element's geometry and can depend on the view that is
        /// passed. Example: a round segment from (0,0,0) to (10,0,0) with diameter 1 gives Min
        /// (-0.5,-0.5,-0.5) and Max (10.5,0.5,0.5).
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            Curve curve = ((LocationCurve)Location).Curve;
            double half = (_round ? Diameter : Math.Max(_width, _height)) / 2;
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.X, b.X) - half, Math.Min(a.Y, b.Y) - half, Math.Min(a.Z, b.Z) - half),
                Max = new XYZ(Math.Max(a.X, b.X) + half, Math.Max(a.Y, b.Y) + half, Math.Max(a.Z, b.Z) + half)
            };
        }

        internal override void OnDeleted() => _connectorManager.DisconnectAll();
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class ConduitType : MEPCurveType
    {
        public ConduitType(Document document, string name) : base(document, name, BuiltInCategory.OST_Conduit) { }
    }

    /// <summary>A conduit; its diameter is the stored "Diameter(Trade Size)" parameter.</summary>
    public class Conduit : MEPCurve
    {
        /// <summary>Host side: a conduit of the type between the points.</summary>
        public Conduit(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId, double diameter)
            : base(document, conduitTypeId, startPoint, endPoint, levelId, BuiltInCategory.OST_Conduit, true)
        {
            AddBuiltIn(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).Store(diameter);
        }

        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            document.RequireTransaction();
            if (document.GetElement(conduitTypeId) is not ConduitType)
                throw new Exceptions.ArgumentException("The type id is not a conduit type.");
            var conduit = new Conduit(document, conduitTypeId, startPoint, endPoint, levelId, 0);
            conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).Store(null);
            return conduit;
        }

        public override double Diameter
        {
            get => get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).AsDouble();
            set => get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).Set(value);
        }
    }

    public class CableTray : MEPCurve
    {
        /// <summary>Host side: a cable tray of the type between the points.</summary>
        public CableTray(Document document, ElementId typeId, XYZ startPoint, XYZ endPoint, ElementId levelId, double width, double height)
            : base(document, typeId, startPoint, endPoint, levelId, BuiltInCategory.OST_CableTray, false)
        {
            InitSize(width, height);
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        /// <summary>Host side: a pipe of the type between the points.</summary>
        public Pipe(Document document, ElementId typeId, XYZ startPoint, XYZ endPoint, ElementId levelId, double diameter)
            : base(document, typeId, startPoint, endPoint, levelId, BuiltInCategory.OST_PipeCurves, true)
        {
            InitSize(diameter, 0);
            AddBuiltIn(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS).Store(0d);
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
        /// <summary>Host side: a rectangular duct of the type between the points.</summary>
        public Duct(Document document, ElementId typeId, XYZ startPoint, XYZ endPoint, ElementId levelId, double width, double height)
            : base(document, typeId, startPoint, endPoint, levelId, BuiltInCategory.OST_DuctCurves, false)
        {
            InitSize(width, height);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>The document's creation methods; each needs an open transaction.</summary>
    public class Document
    {
        private readonly DB.Document _document;

        internal Document(DB.Document document) => _document = document;

        /// <summary>
        /// This stub ignores structuralType and places a plain instance of the symbol at the point,
        /// whereas Revit uses the structural type to decide whether the new instance is created as
        /// a structural element.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            _document.RequireTransaction();
            if (!symbol.IsActive)
                throw new Exceptions.ArgumentException("The symbol is not active.");
            return new FamilyInstance(symbol, location);
        }

        /// <summary>
        /// Places the union fitting of the segment's type between two coincident end connectors and
        /// connects it to both.
        /// </summary>
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2)
        {
            _document.RequireTransaction();
            if (connector1.IsConnected || connector2.IsConnected)
                throw new Exceptions.InvalidOperationException("The connectors are already connected.");
            if (!connector1.Origin.IsAlmostEqualTo(connector2.Origin, 1e-6))
                throw new Exceptions.InvalidOperationException("The connectors are not at the same point.");
            FamilySymbol union = (_document.GetElement(connector1.Owner.GetTypeId()) as MEPCurveType)?.Union
                ?? throw new Exceptions.InvalidOperationException("No union fitting is set for the segment's type.");
            union.Activate();
            var fitting = new FamilyInstance(union, connector1.Origin);
            ConnectorManager manager = fitting.MEPModel.ConnectorManager;
            manager.AddConnector(XYZ.Zero).ConnectTo(connector1);
            manager.AddConnector(XYZ.Zero).ConnectTo(connector2);
            return fitting;
        }
    }
}
