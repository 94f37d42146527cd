using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Telvino.Update.Plugin.Misc;
using Telvino.Update.UI.ViewModels.Utility;
using Xunit;

namespace Telvino.Tests.Couplings;

/// <summary>
/// Coupling arrays on conduits of the stand-in document (minimum 1 ft, maximum 10 ft, offset 0.5 ft).
/// </summary>
public class CouplingArrayTests
{
    private readonly Document _doc = new(new Application(), "Project");
    private readonly ConduitType _type;
    private readonly Family _coupling;

    /// <summary>The helper schedules its work on the caller's context, as Revit's UI thread has one.</summary>
    private sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => d(state);
    }

    public CouplingArrayTests()
    {
        _type = new ConduitType(_doc, "Conduit");
        _type.SetUnion(new FamilySymbol(new Family(_doc, "Union", BuiltInCategory.OST_ConduitFitting), "Union"));
        _coupling = new Family(_doc, "Coupling", BuiltInCategory.OST_ConduitFitting);
        new FamilySymbol(_coupling, "Coupling");
    }

    private Conduit NewConduit(XYZ start, XYZ end)
    {
        using var t = new Transaction(_doc, "Conduit");
        t.Start();
        var conduit = Conduit.Create(_doc, _type.Id, start, end, null);
        t.Commit();
        return conduit;
    }

    private void Place(params Element[] conduits)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        try
        {
            CouplingArrayHelper.PlaceCouplingArray(_coupling, conduits.ToList(), 1, 10, 0.5);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private List<Conduit> Conduits() => new FilteredElementCollector(_doc).OfClass(typeof(Conduit)).Cast<Conduit>().ToList();

    private List<FamilyInstance> Couplings() => new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
        .Where(fi => fi.Symbol.FamilyName == "Coupling").ToList();

    [Fact]
    public void ParallelConduitsAreCutWithCouplingsInLine()
    {
        // A is joined at its start to a conduit outside the selection; B lies beside it, shifted and drawn the other way.
        var before = NewConduit(new XYZ(-5, 0, 0), new XYZ(0, 0, 0));
        var a = NewConduit(new XYZ(0, 0, 0), new XYZ(25, 0, 0));
        var b = NewConduit(new XYZ(28, 1, 0), new XYZ(3, 1, 0));
        using (var t = new Transaction(_doc, "Join"))
        {
            t.Start();
            _doc.Create.NewUnionFitting(before.ConnectorManager.Lookup(1), a.ConnectorManager.Lookup(0));
            t.Commit();
        }
        long aId = a.Id.Value, bId = b.Id.Value;

        Place(a, b);

        var sections = Conduits().Where(c => c.Id != before.Id).ToList();
        Assert.DoesNotContain(sections, c => c.Id.Value == aId || c.Id.Value == bId);
        Assert.All(sections, c => Assert.InRange(c.GetCurve().Length, 1, 10 + 1e-9));
        Assert.Equal(25 + 25, sections.Sum(c => c.GetCurve().Length), 6);

        // Both conduits break at x = 10 and x = 20, each break joined by one coupling.
        var couplings = Couplings();
        Assert.Equal(new[] { (10.0, 0.0), (10.0, 1.0), (20.0, 0.0), (20.0, 1.0) },
            couplings.Select(c => ((LocationPoint)c.Location).Point).Select(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6))).Order());
        Assert.All(couplings, c => Assert.Equal(2, c.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Count(k => k.IsConnected)));

        // The fitting that joined A to the conduit before it now joins that conduit to A's first section.
        var firstSection = sections.Single(c => c.GetCurve().GetEndPoint(0).IsAlmostEqualTo(XYZ.Zero));
        Assert.True(firstSection.ConnectorManager.Lookup(0).IsConnected);
        Assert.True(before.ConnectorManager.Lookup(1).IsConnected);
    }

    [Fact]
    public void SingleConduitIsCutAndTooShortConduitStaysWhole()
    {
        var single = NewConduit(new XYZ(0, 0, 0), new XYZ(0, 0, 15));
        var tooShort = NewConduit(new XYZ(5, 5, 0), new XYZ(6.5, 5, 0));

        Place(single, tooShort);

        Assert.Equal(new[] { 1.5, 5.0, 10.0 }, Conduits().Select(c => Math.Round(c.GetCurve().Length, 6)).Order());
        Assert.Contains(Conduits(), c => c.Id == tooShort.Id);
        Assert.True(Assert.Single(Couplings()).Location is LocationPoint p && p.Point.IsAlmostEqualTo(new XYZ(0, 0, 10)));
    }
}
