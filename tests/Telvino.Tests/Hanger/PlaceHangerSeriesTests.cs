/*
 * Drives the Hanger Manager's place-in-series steps end to end against a hosted Revit document,
 * calling the view model's private methods by reflection. PlaceInSeries builds a hanger family
 * with channel length, channel height, hanger type and an instance TELVINO ID parameter, and saves
 * it to the per-test temp folder. It then lays three conduits in a new project and runs, in order:
 * load, channel-length lookup, run building, alignment grouping, ID reset, and placement per
 * group. The first two tests read back hanger positions and IDs, and the last checks family
 * replacement. Dispose deletes the temp folder.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.StandIn;
using Telvino.Update.UI.Handlers;
using Telvino.Update.UI.Models.Hanger;
using Telvino.Update.UI.ViewModels;
using Telvino.Update.UI.ViewModels.Utility;
using Xunit;

namespace Telvino.Tests.Hanger;

/// <summary>
/// Place in series as the Hanger Manager runs it once its options window has closed, with the
/// view model's default options (2 ft spacing, 6" start offset): three parallel 10 ft conduits
/// at 10 ft, one configured hanger family (3 ft channel, 1" channel height). The view model and
/// the hanger item are made without their constructors, which start WPF parts; the one field
/// initializer these steps read is set as the view model sets it. External events are queued
/// host-wide, so these run apart from the handler tests.
/// </summary>
[Collection("DataSource")]
public class PlaceHangerSeriesTests : IDisposable
{
    private readonly Host _host = new();
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly HangerConfiguratorPageViewModel _viewModel = (HangerConfiguratorPageViewModel)RuntimeHelpers.GetUninitializedObject(typeof(HangerConfiguratorPageViewModel));
    private readonly HangerSeriesOptionsViewModel _options = new();

    public PlaceHangerSeriesTests()
    {
        // The view model and the tests share this one options instance, so a change made to
        // _options in a test (such as XDistanceInch) is seen during placement.
        typeof(HangerConfiguratorPageViewModel).GetField("_hangerOptionsViewModel", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(_viewModel, _options);
        // 0.25 is set by reflection because the field initializer that would supply it never ran
        // on the uninitialized object.
        typeof(HangerConfiguratorPageViewModel).GetField("maxHeightDifferenceForSystemElements", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(_viewModel, 0.25d);
        // Must come after the two assignments above, so the defaults the tests rely on land in the
        // options instance just attached.
        Call("SetDefaultHangerOptions");
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Picks the private instance method by name and argument count only. Two overloads with the
    /// same count would make Single throw. The result comes back as object and callers cast it.
    /// </summary>
    private object Call(string name, params object[] args) => typeof(HangerConfiguratorPageViewModel)
        .GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
        .Single(m => m.Name == name && m.GetParameters().Length == args.Length)
        .Invoke(_viewModel, args);

    /// <summary>The steps PlaceFamiliesInSeries runs in Revit's API context; gives the placed hangers.</summary>
    private List<FamilyInstance> PlaceInSeries(string hangerType)
    {
        var document = new Document(_host.Application, hangerType, true);
        using (var t = new Transaction(document, "Configure"))
        {
            t.Start();
            var manager = document.FamilyManager;
            // Lengths are in feet: a 3 ft channel, and 1/12 ft for the 1" channel height. The
            // hanger type text is the name passed in.
            manager.Set(manager.AddParameter("Channel Length", GroupTypeId.Geometry, SpecTypeId.Length, false), 3.0);
            manager.Set(manager.AddParameter("Channel Height", GroupTypeId.Geometry, SpecTypeId.Length, false), 1 / 12d);
            manager.Set(manager.AddParameter("Hanger Type", GroupTypeId.Data, SpecTypeId.String.Text, false), hangerType);
            // The final true makes TELVINO ID an instance parameter, so each placed hanger carries
            // its own numbered value.
            manager.AddParameter("TELVINO ID", GroupTypeId.IdentityData, SpecTypeId.String.Text, true);
            t.Commit();
        }
        // Only Name and FileName are read by the steps below. FileName is the .rfa path in this
        // test's folder that the family is saved to next.
        var item = (HangerItem)RuntimeHelpers.GetUninitializedObject(typeof(HangerItem));
        (item.Name, item.FileName) = (hangerType, Path.Combine(_folder, hangerType + ".rfa"));
        document.SaveAs(item.FileName);
        // Closing without saving leaves only the file on disk, which LoadHangerFamily later loads
        // into the project.
        document.Close(false);

        var project = _host.NewProject("Project");
        var conduits = new List<Element>();
        using (var t = new Transaction(project, "Conduits"))
        {
            t.Start();
            var type = new ConduitType(project, "EMT");
            // Three conduits 0.5 ft apart in Y, all running from X 0 to 10 at height 10, so they
            // are parallel and aligned end to end.
            foreach (var y in new[] { 0, 0.5, 1 })
                conduits.Add(Conduit.Create(project, type.Id, new XYZ(0, y, 10), new XYZ(10, y, 10), null));
            t.Commit();
        }

        var uiapp = _host.UIApplication;
        // The loaded family goes straight into GetMaxChannelLengthFromFamily. The length it gives
        // is used both to build runs and to group aligned conduits.
        var maxChannelLength = (double)Call("GetMaxChannelLengthFromFamily", Call("LoadHangerFamily", uiapp, item));
        var runs = ConduitHelper.CreateConduitRuns(conduits, _options.AutoSelectRun, maxChannelLength);
        // Runs are flattened into conduit elements, then grouped by alignment. Each dictionary
        // value becomes one series of hangers.
        var groups = (Dictionary<int, List<ConduitElement>>)Call("GetAlignedElements", Call("GetConduitRunElements", runs), maxChannelLength);
        // Runs once before any group is placed. The first test expects the IDs numbered 1 to 4
        // across all placed hangers.
        Call("ResetUniqueID", project, item);
        foreach (var group in groups.Values)
            Call("PlaceHangerSeries", uiapp, group, item);

        // The conduits are not family instances, so the collector returns only the placed hangers.
        // The tests compare its order directly.
        return new FilteredElementCollector(project).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
    }

    private static XYZ Point(FamilyInstance hanger) => ((LocationPoint)hanger.Location).Point;

    [Fact]
    public void Basket_hangers_span_the_three_conduits_at_each_spacing_and_are_numbered()
    {
        var hangers = PlaceInSeries("Standard Wire Basket");

        // 1 ft in from the start, then the 6" start offset; 2 ft apart while the run lasts.
        Assert.Equal(new[] { 1.5, 3.5, 5.5, 7.5 }, hangers.Select(h => Math.Round(Point(h).X, 6)));
        // Every hanger sits at Y = 0.5 - 1.5 = -1.0, that is, the middle conduit's Y less 1.5 ft.
        Assert.All(hangers, h => Assert.Equal(0.5 - 1.5, Point(h).Y, 6));
        // IDs follow the placement order of the X values above. Each is the fixed prefix, the
        // family name, then 1 to 4.
        Assert.Equal(new[] { 1, 2, 3, 4 }.Select(i => $"ATKR-Standard Wire Basket-{i}"), hangers.Select(h => h.LookupParameter("TELVINO ID").AsString()));
    }

    [Fact]
    public void Custom_trapeze_moves_by_the_X_offset_and_its_added_tier_height_once()
    {
        // Set before PlaceInSeries because the options are read during placement. 6 inches is 0.5
        // ft.
        _options.XDistanceInch = "6";

        var hangers = PlaceInSeries("Custom Trapeze");

        // Each X of the basket case (1.5, 3.5, 5.5, 7.5) moves by 0.5 ft, giving 2, 4, 6, 8.
        Assert.Equal(new[] { 2.0, 4, 6, 8 }, hangers.Select(h => Math.Round(Point(h).X, 6)));
        // A quarter inch of clearance, then the added tier's channel height.
        Assert.All(hangers, h => Assert.Equal(10 - 1 / 48d - 1 / 12d, Point(h).Z, 6));
    }

    [Fact]
    public void Editing_replaces_the_placed_hangers_by_the_edited_family_and_a_failed_replacement_changes_nothing()
    {
        // Saves a family whose current type is renamed to the given name, and returns an item
        // pointing at the saved file.
        HangerItem Saved(string family, string type)
        {
            var document = new Document(_host.Application, family, true);
            using (var t = new Transaction(document, "Type"))
            {
                t.Start();
                document.FamilyManager.RenameCurrentType(type);
                t.Commit();
            }
            var item = (HangerItem)RuntimeHelpers.GetUninitializedObject(typeof(HangerItem));
            (item.Name, item.FileName) = (family, Path.Combine(_folder, family + ".rfa"));
            document.SaveAs(item.FileName);
            document.Close(false);
            return item;
        }
        var old = Saved("Hanger A", "Hanger A");
        // Hanger C's type is named LD-18 rather than after its family, which is the case the first
        // replacement must leave alone.
        _viewModel.Hangers = new() { Saved("Hanger B", "Hanger B"), Saved("Hanger C", "LD-18") };
        var project = _host.NewProject("Project");
        FamilyInstance placed;
        using (var t = new Transaction(project, "Place"))
        {
            t.Start();
            project.LoadFamily(old.FileName, out var family);
            var symbol = (FamilySymbol)project.GetElement(family.GetFamilySymbolIds().Single());
            symbol.Activate();
            // One Hanger A instance at the origin gives the replacement something to swap.
            placed = project.Create.NewFamilyInstance(XYZ.Zero, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            t.Commit();
        }
        AddinDataProperties.SetUp(_host.UIApplication);
        string[] Families() => new FilteredElementCollector(project).OfClass(typeof(Family)).Select(f => f.Name).Order().ToArray();

        // The edited family's type is not named after it: nothing is replaced, nothing renamed.
        Call("ReplaceHangersInProject", "Hanger A", "Hanger C");
        // Idle runs the queued replacement before the asserts. Without it, both checks would only
        // see the state before replacement.
        _host.Idle();
        Assert.Equal(new[] { "Hanger A" }, Families());
        Assert.Equal("Hanger A", placed.Symbol.FamilyName);

        // With a type named after its family, the placed instance switches to Hanger B, and Hanger
        // A no longer remains as a family in the project.
        Call("ReplaceHangersInProject", "Hanger A", "Hanger B");
        _host.Idle();
        Assert.Equal(new[] { "Hanger B" }, Families());
        Assert.Equal("Hanger B", placed.Symbol.FamilyName);
    }
}
