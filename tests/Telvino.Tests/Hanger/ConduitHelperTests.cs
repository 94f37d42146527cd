/*
 * Checks how ConduitHelper turns a selection of conduits and fittings into ordered runs, and which
 * selected segments start a run. The constructor builds one layout in a single committed
 * transaction, and every test starts from it. Three conduits at height 10 form a U from (0,0) to
 * (10,0), then to (10,2), then back to (0,2). Union fittings join connector 1 of c1 to connector 0
 * of c2, and connector 1 of c2 to connector 0 of c3. Each test passes its own selection list and
 * compares runs through Ids, which turns a run into its conduit id values in stored order.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Telvino.Update.UI.ViewModels.Utility;
using Xunit;

namespace Telvino.Tests.Hanger;

/// <summary>
/// Conduit runs for placing hangers in series: a U-shaped run c1 - f1 - c2 - f2 - c3 on the
/// stand-in document, its corners joined by fittings.
/// </summary>
public class ConduitHelperTests
{
    private readonly Document _doc = new(new Application(), "Project");
    private readonly Conduit _c1, _c2, _c3;
    private readonly FamilyInstance _f1, _f2;

    public ConduitHelperTests()
    {
        var type = new ConduitType(_doc, "Conduit");
        type.SetUnion(new FamilySymbol(new Family(_doc, "Fitting", BuiltInCategory.OST_ConduitFitting), "Fitting"));
        using var t = new Transaction(_doc, "Run");
        t.Start();
        _c1 = Conduit.Create(_doc, type.Id, new XYZ(0, 0, 10), new XYZ(10, 0, 10), null);
        _c2 = Conduit.Create(_doc, type.Id, new XYZ(10, 0, 10), new XYZ(10, 2, 10), null);
        _c3 = Conduit.Create(_doc, type.Id, new XYZ(10, 2, 10), new XYZ(0, 2, 10), null);
        _f1 = _doc.Create.NewUnionFitting(_c1.ConnectorManager.Lookup(1), _c2.ConnectorManager.Lookup(0));
        _f2 = _doc.Create.NewUnionFitting(_c2.ConnectorManager.Lookup(1), _c3.ConnectorManager.Lookup(0));
        t.Commit();
    }

    private static long[] Ids(ConduitRun run) => run.OrderedConduits.Select(c => c.Conduit.Id.Value).ToArray();

    [Fact]
    public void WholeSelectedRunIsWalkedThroughItsFittingsOnce()
    {
        var runs = ConduitHelper.CreateConduitRuns(new List<Element> { _c1, _f1, _c2, _f2, _c3 }, false, 0);

        // Walked from c1 and from c3: the same run, kept once, in walking order with its ends.
        var run = Assert.Single(runs);
        Assert.Equal(new[] { _c1.Id.Value, _c2.Id.Value, _c3.Id.Value }, Ids(run));
        Assert.True(run.OrderedConduits[0].Start.IsAlmostEqualTo(new XYZ(0, 0, 10)));
        Assert.True(run.OrderedConduits[2].End.IsAlmostEqualTo(new XYZ(0, 2, 10)));
        Assert.Equal(_f1.Id, run.OrderedConduits[0].NextFitting.Id);
    }

    [Fact]
    public void AutoSelectRunExtendsTheSelectionToTheConnectedRun()
    {
        var selection = new List<Element> { _c2 };

        // Without auto-select, a lone conduit is a run of its own. With auto-select, the run grows
        // through both fittings. Only set equality is checked, because the order of a walk from
        // the middle conduit is not asserted.
        Assert.Equal(new[] { _c2.Id.Value }, Ids(Assert.Single(ConduitHelper.CreateConduitRuns(selection, false, 0))));

        var run = Assert.Single(ConduitHelper.CreateConduitRuns(selection, true, 0));
        Assert.Equal(new[] { _c1.Id.Value, _c2.Id.Value, _c3.Id.Value }.Order(), Ids(run).Order());
    }

    [Fact]
    public void PartOfARunStopsAtTheFirstUnselectedConduit()
    {
        // c3 is left out of the selection, so the run ends at c2 even though f2 still joins c2 to
        // c3. Order is not asserted here.
        var run = Assert.Single(ConduitHelper.CreateConduitRuns(new List<Element> { _c1, _f1, _c2 }, false, 0));

        Assert.Equal(new[] { _c1.Id.Value, _c2.Id.Value }.Order(), Ids(run).Order());
    }

    [Fact]
    public void StartSegmentsAreTheRunsParallelOverlappingEnds()
    {
        var starts = ConduitHelper.GetStartSegments(new List<Element> { _c1, _f1, _c2, _f2, _c3 });

        // Of the joined run, only the outer conduits c1 and c3 come back, in that order. The
        // middle conduit c2 does not.
        Assert.Equal(new[] { _c1.Id, _c3.Id }, starts.Select(e => e.Id));

        // Without fittings each segment starts its own run.
        Assert.Equal(3, ConduitHelper.GetStartSegments(new List<Element> { _c1, _c2, _c3 }).Count);
    }
}
