/*
 * Runs three external event handlers the way the add-in does: each is raised with its argument,
 * and Host.Idle then runs it. ConfigureAndLoadExternalEvent rewrites a saved family file.
 * ExternalEventHandler swaps selected instances to a chosen type or asks for placement.
 * CopyArrayExternalEventHandler cuts picked parallel conduits into sections joined by unions.
 * SaveFamily writes family files into a per-test temporary folder that Dispose deletes, and Item
 * wraps a family name, type and path into the FamilyItem the handlers take. Idle returns a count
 * the tests expect to be one after each raise.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.StandIn;
using Telvino.Update.Activation;
using Telvino.Update.Plugin.Events;
using Telvino.Update.Plugin.Events.Models;
using Telvino.Update.Plugin.Models;
using Telvino.Update.SharedResources;
using Telvino.Update.UI.Models;
using Xunit;
using ItemKind = Telvino.Update.UI.Models.FamilyType;

namespace Telvino.Tests.Handlers;

/// <summary>
/// The handlers as Revit runs them: the add-in raises the external event, the host idles.
/// Other-category swaps and failures end in a WinForms message box, which cannot open here: the
/// swaps are followed in code, and a failure's box throws out to the idling host.
/// The family storage folder is shared with the DataSource tests, so these run apart from them.
/// </summary>
[Collection("DataSource")]
public class HandlerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a fresh host with no add-in started,
    /// plus its own folder.
    /// </summary>
    private readonly Host _host = new();
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Removes the folder together with every family file saved into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>A family file named after the family, with the given types (the first type keeps the family's name when none are given).</summary>
    private string SaveFamily(string name, BuiltInCategory category, params string[] types)
    {
        // The family document is created in the given category.
        var family = new Document(_host.Application, name, true, category);
        using (var t = new Transaction(family, "Types"))
        {
            t.Start();
            for (int i = 0; i < types.Length; i++)
            {
                // The first name renames the existing type instead of adding one, so the file
                // holds exactly the listed types.
                if (i == 0) family.FamilyManager.RenameCurrentType(types[i]);
                else family.FamilyManager.NewType(types[i]);
            }
            t.Commit();
        }
        var path = Path.Combine(_folder, name + ".rfa");
        // Saved under the family's name and then closed without saving, leaving only the file for
        // the handler to load.
        family.SaveAs(path);
        family.Close(false);
        return path;
    }

    /// <summary>
    /// Only name, type name and path vary; the other fields are fixed, with Component as the kind.
    /// </summary>
    private static FamilyItem Item(string name, string type, string path)
        => new("1", name, ItemKind.Component, "Electrical", null, null, null, type, path, null, null, null, null, null, false);

    [Fact]
    public void ConfigureAndLoad_configures_cleans_and_saves_the_family_file_and_a_failed_step_is_reported_without_a_save()
    {
        // The saved family holds parameters of each sort the configuration treats differently, a
        // second type LD-18, and a nested family with no instances.
        var path = Path.Combine(_folder, "Ladder.rfa");
        var family = new Document(_host.Application, "Ladder", true);
        using (var t = new Transaction(family, "Build"))
        {
            t.Start();
            var manager = family.FamilyManager;
            manager.AddParameter("Width", GroupTypeId.Geometry, SpecTypeId.Length, false);
            // Overall Width depends on Width and is expected to keep its formula; Clearance holds
            // only a constant.
            manager.SetFormula(manager.AddParameter("Overall Width", GroupTypeId.Geometry, SpecTypeId.Length, false), "Width + 0.5");
            manager.SetFormula(manager.AddParameter("Clearance", GroupTypeId.Geometry, SpecTypeId.Length, false), "0.25");
            // Not named by the configuration and expected to be gone from the saved file.
            manager.AddParameter("Legacy Offset", GroupTypeId.Geometry, SpecTypeId.Length, false);
            // Set by the configuration, or read by the Hanger Manager from a placed hanger.
            foreach (var name in new[] { "Channel Length", "Channel Ext_1", "Upper Rod Extension" })
                manager.AddParameter(name, GroupTypeId.Geometry, SpecTypeId.Length, false);
            // Has a value but no input, and is expected to survive the save.
            manager.Set(manager.AddParameter("Channel Height", GroupTypeId.Geometry, SpecTypeId.Length, false), 0.125);
            // true makes this an instance parameter; it is also expected to survive.
            manager.AddParameter("TELVINO ID", GroupTypeId.IdentityData, SpecTypeId.String.Text, true);
            manager.NewType("LD-18");
            // The default type, named Ladder, is current again before saving.
            manager.CurrentType = manager.Types.First();
            t.Commit();
        }
        // A nested family with no placed instance, expected to be removed from the saved file.
        new FamilySymbol(new Family(family, "Old Clamp", BuiltInCategory.OST_GenericModel), "C1");
        family.SaveAs(path);
        family.Close(false);

        // Each run targets the saved file, asks for type LD-24 starting from LD-18, and sets Width
        // to the given text.
        WebconfigData Args(string width) => new()
        {
            FilePath = path,
            InputData = new DataInput
            {
                TypeName = "LD-24",
                hanger_type = "LADDER",
                Parameters = new() { new() { Name = "Channel Type", Value = "LD-18" }, new() { Name = "Width", Value = width },
                    new() { Name = "Channel Length", Value = "3'" }, new() { Name = "Channel Ext_1", Value = "2\"" }, new() { Name = "Upper Rod Extension", Value = "1'" } },
                InfoParameters = new() { new() { Name = "Hanger Type", Value = "Ladder" } }
            }
        };
        // On Windows the backup SaveAs leaves sits at this path; here the '\' makes it another name.
        var backup = Path.GetDirectoryName(path) + "\\" + "Ladder.0001.rfa";
        // An empty file at the backup path, so the test can check that the run removes it.
        File.WriteAllText(backup, "");

        var handler = new ConfigureAndLoadExternalEvent();
        // Runs the handler once with console output captured and returns that output. The error
        // box of a failed step shows up in the text as [TaskDialog].
        string Run(WebconfigData args)
        {
            // A fixed old write time, so any save shows up as a later time.
            File.SetLastWriteTimeUtc(path, new DateTime(2000, 1, 1));
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                handler.Raise(args);
                // Exactly one handler must run per raise.
                Assert.Equal(1, _host.Idle());
            }
            finally
            {
                // Restored in finally so a failing assert cannot leave later tests writing into
                // this buffer.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // A type name the family already has: reported, and the file is not saved.
        var clash = Args("3'");
        // Ladder is the family's own default type, so asking for it clashes.
        clash.InputData.TypeName = "Ladder";
        Assert.Contains("[TaskDialog] Error", Run(clash));
        // The write time is unchanged, so the failed run did not save.
        Assert.Equal(new DateTime(2000, 1, 1), File.GetLastWriteTimeUtc(path));

        // 2' is a valid length, so this run saves without a dialog.
        Assert.DoesNotContain("[TaskDialog]", Run(Args("2'")));

        // The run removed the backup file at that path.
        Assert.False(File.Exists(backup));
        // Reopened from disk so the checks see what was actually saved.
        var saved = _host.Application.OpenDocumentFile(path);
        var savedManager = saved.FamilyManager;
        Assert.Equal("LD-24", Assert.Single(savedManager.Types).Name);
        // 2' reads back as 2.0 ft.
        Assert.Equal(2.0, savedManager.CurrentType.AsDouble(savedManager.get_Parameter("Width")));
        Assert.Null(savedManager.get_Parameter("Legacy Offset"));
        Assert.Equal(3.0, savedManager.CurrentType.AsDouble(savedManager.get_Parameter("Channel Length")));
        Assert.All(new[] { "Channel Ext_1", "Upper Rod Extension", "Channel Height", "TELVINO ID" }, n => Assert.NotNull(savedManager.get_Parameter(n)));
        // Clearance's constant formula has been removed, while Overall Width keeps the formula
        // that depends on Width.
        Assert.Null(savedManager.get_Parameter("Clearance").Formula);
        Assert.Equal("Width + 0.5", savedManager.get_Parameter("Overall Width").Formula);
        Assert.Equal("Ladder", savedManager.CurrentType.AsString(savedManager.get_Parameter("Hanger Type")));
        // IMPERIAL, although the arguments name no units.
        Assert.Equal("IMPERIAL", savedManager.CurrentType.AsString(savedManager.get_Parameter("Creation Units")));
        Assert.NotNull(savedManager.get_Parameter("Toolbar Version"));
        Assert.DoesNotContain(new FilteredElementCollector(saved).OfClass(typeof(Family)), f => f.Name == "Old Clamp");
        saved.Close(false);

        // A width that is neither a length nor an integer: the width stays, the rest is saved.
        Assert.DoesNotContain("[TaskDialog]", Run(Args("wide")));
        // The write time has moved past the fixed one, so this run saved.
        Assert.True(File.GetLastWriteTimeUtc(path) > new DateTime(2001, 1, 1));
        var unchanged = _host.Application.OpenDocumentFile(path);
        // Width keeps the 2.0 from the previous run.
        Assert.Equal(2.0, unchanged.FamilyManager.CurrentType.AsDouble(unchanged.FamilyManager.get_Parameter("Width")));
    }

    [Fact]
    public void Swapping_changes_the_selected_instances_to_the_chosen_type_and_with_none_selected_asks_for_placement()
    {
        var hangerA = SaveFamily("Hanger A", BuiltInCategory.OST_GenericModel, "T1", "T2");
        var project = _host.NewProject("Project");
        var instances = new List<FamilyInstance>();
        using (var t = new Transaction(project, "Place"))
        {
            t.Start();
            project.LoadFamily(hangerA, out var family);
            var t1 = family.GetFamilySymbolIds().Select(id => (FamilySymbol)project.GetElement(id)).Single(s => s.Name == "T1");
            t1.Activate();
            // Two T1 instances, handed to the handler as its selection next.
            instances.Add(project.Create.NewFamilyInstance(XYZ.Zero, t1, StructuralType.NonStructural));
            instances.Add(project.Create.NewFamilyInstance(XYZ.BasisX, t1, StructuralType.NonStructural));
            t.Commit();
        }

        var handler = new ExternalEventHandler { selectedElementIDs = instances.Select(i => i.Id).ToList() };
        handler.Raise(Item("Hanger A", "T2", hangerA));
        Assert.Equal(1, _host.Idle());
        // Both selected instances now use T2, and nothing was queued for placement.
        Assert.All(instances, i => Assert.Equal("T2", i.Symbol.Name));
        Assert.Empty(_host.ActiveUIDocument.PlacementRequests);

        // Nothing selected, and the project lacks the library family: the downloaded copy in the
        // family storage is loaded, placement asked for.
        var stored = Path.Combine(Directory.CreateDirectory(ResourcesManager.FamilyStorageFolderPath(Authorization.CurrentRegion)).FullName, "Hanger B.rfa");
        // Hanger B has no listed types, so its only type keeps the name Hanger B.
        File.Move(SaveFamily("Hanger B", BuiltInCategory.OST_GenericModel), stored);
        handler.selectedElementIDs = null;
        // With nothing selected and a path that is not a local file, the copy in family storage is
        // what gets loaded.
        handler.Raise(Item("Hanger B", null, "http://localhost:5858/storage/Product/Hangers/Hanger B.rfa"));
        _host.Idle();
        // Deleted before the asserts so a failure leaves no file in the folder the DataSource
        // tests share.
        File.Delete(stored);
        var requested = Assert.IsType<FamilySymbol>(Assert.Single(_host.ActiveUIDocument.PlacementRequests));
        Assert.Equal(("Hanger B", "Hanger B"), (requested.FamilyName, requested.Name));
    }

    [Fact]
    public void CopyArray_cuts_picked_parallel_conduits_at_shared_breaks_joined_by_unions_of_the_chosen_type_and_cancel_stays_quiet()
    {
        // Union B is the union family the run is told to use, saved as a conduit fitting file.
        var unionB = SaveFamily("Union B", BuiltInCategory.OST_ConduitFitting);
        var project = _host.NewProject("Conduits");
        Conduit a, b, c;
        FamilyInstance elbow;
        using (var t = new Transaction(project, "Run"))
        {
            t.Start();
            var type = new ConduitType(project, "Rigid");
            type.SetUnion(new FamilySymbol(new Family(project, "Union A", BuiltInCategory.OST_ConduitFitting), "Union A"));
            var none = ElementId.InvalidElementId;
            // a runs from x = 0 to 10 on the line y = 0.
            a = new Conduit(project, type.Id, XYZ.Zero, new XYZ(10, 0, 0), none, 0.1);
            // Parallel, drawn the other way, starting 1.5 ft further along.
            b = new Conduit(project, type.Id, new XYZ(11.5, 1, 0), new XYZ(1.5, 1, 0), none, 0.1);
            // An elbow joins a's start to a short conduit across.
            c = new Conduit(project, type.Id, new XYZ(-0.5, -1, 0), new XYZ(-0.5, -0.5, 0), none, 0.1);
            // The elbow's first connector joins a's start; the test later checks that this link
            // passes to a section.
            elbow = new FamilyInstance(new FamilySymbol(new Family(project, "Elbow", BuiltInCategory.OST_ConduitFitting), "Elbow"), XYZ.Zero);
            elbow.MEPModel.ConnectorManager.AddConnector(XYZ.Zero).ConnectTo(a.ConnectorManager.Lookup(0));
            elbow.MEPModel.ConnectorManager.AddConnector(new XYZ(-0.5, -0.5, 0)).ConnectTo(c.ConnectorManager.Lookup(1));
            t.Commit();
        }
        List<Conduit> Conduits() => new FilteredElementCollector(project).OfClass(typeof(Conduit)).Cast<Conduit>().ToList();

        var handler = new CopyArrayExternalEventHandler();
        // Nothing is picked, so the handler runs once, changes nothing and raises no error.
        handler.Raise(new CopyArrayEntity { Distance = 3 });
        Assert.Equal(1, _host.Idle());
        Assert.Equal(3, Conduits().Count);

        _host.ActiveUIDocument.Selection.PresetPick(a.Id, b.Id);
        // Both conduits are picked, with 3 ft spacing and Union B as the chosen union.
        handler.Raise(new CopyArrayEntity { FamilyItem = Item("Union B", null, unionB), Distance = 3 });
        _host.Idle();

        // Both originals are replaced by sections, while c, which was not picked, stays.
        Assert.False(a.IsValidObject || b.IsValidObject);
        Assert.True(c.IsValidObject);
        var sections = Conduits().Where(s => s.Id != c.Id).Select(s => ((LocationCurve)s.Location).Curve).ToList();
        double[] Breaks(double y) => sections.Where(s => s.GetEndPoint(0).Y == y).Select(s => Math.Round(s.GetEndPoint(0).X, 6)).OrderBy(x => x).ToArray();
        // Breaks fall every 3 ft, measured from a's start at x = 0.
        Assert.Equal(new[] { 0, 3, 6, 9.0 }, Breaks(0));
        // b shares the breaks at 3, 6 and 9, and its first section begins at its low end, 1.5.
        Assert.Equal(new[] { 1.5, 3, 6, 9.0 }, Breaks(1));
        var unions = new FilteredElementCollector(project).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(i => i.Id != elbow.Id).ToList();
        // Three breaks on each of two conduits give six unions.
        Assert.Equal(6, unions.Count);
        Assert.All(unions, u => Assert.Equal("Union B", u.Symbol.FamilyName));
        // The conduit type's union is switched to the chosen Union B, seen through c, which shares
        // that type.
        Assert.Equal("Union B", ((ConduitType)project.GetElement(c.GetTypeId())).Union.FamilyName);
        // The elbow's connector now leads to exactly one conduit: the section starting at a's old
        // start point.
        var joined = Assert.IsType<Conduit>(Assert.Single(elbow.MEPModel.ConnectorManager.Lookup(0).AllRefs).Owner);
        Assert.True(((LocationCurve)joined.Location).Curve.GetEndPoint(0).IsAlmostEqualTo(XYZ.Zero));
    }

    [Fact]
    public void CopyArray_cuts_a_group_from_where_most_of_its_conduits_start_and_a_failed_union_cuts_nothing()
    {
        var project = _host.NewProject("Conduits");
        Conduit a, b, c, bare;
        using (var t = new Transaction(project, "Run"))
        {
            t.Start();
            var type = new ConduitType(project, "Rigid");
            type.SetUnion(new FamilySymbol(new Family(project, "Union", BuiltInCategory.OST_ConduitFitting), "Union"));
            var none = ElementId.InvalidElementId;
            // Three parallel conduits: the first runs from x = 0 to 10, the other two from 10 to 0.
            a = new Conduit(project, type.Id, XYZ.Zero, new XYZ(10, 0, 0), none, 0.1);
            // b and c run from x = 10 back to 0, so two of the three start at x = 10.
            b = new Conduit(project, type.Id, new XYZ(10, 1, 0), new XYZ(0, 1, 0), none, 0.1);
            c = new Conduit(project, type.Id, new XYZ(10, 2, 0), new XYZ(0, 2, 0), none, 0.1);
            // A conduit whose type has no union.
            bare = new Conduit(project, new ConduitType(project, "Bare").Id, new XYZ(0, 5, 0), new XYZ(10, 5, 0), none, 0.1);
            t.Commit();
        }
        // The sections on the line y, found by their start points.
        List<Curve> Sections(double y) => new FilteredElementCollector(project).OfClass(typeof(Conduit))
            .Select(s => ((LocationCurve)s.Location).Curve).Where(s => s.GetEndPoint(0).Y == y).ToList();
        var handler = new CopyArrayExternalEventHandler();

        _host.ActiveUIDocument.Selection.PresetPick(a.Id, b.Id, c.Id);
        // No union family is given this time, and the cut still takes place.
        handler.Raise(new CopyArrayEntity { Distance = 3 });
        _host.Idle();

        // Breaks at 3 ft spacing from x = 10 fall at 7, 4 and 1, so a's line ends up with section
        // ends 0, 1, 4, 7 and 10.
        Assert.False(a.IsValidObject || b.IsValidObject || c.IsValidObject);
        // The breaks are measured from x = 10, where two of the three start.
        Assert.Equal(new[] { 0, 1, 4, 7, 10.0 }, Sections(0).SelectMany(s => new[] { s.GetEndPoint(0).X, s.GetEndPoint(1).X })
            .Select(x => Math.Round(x, 6)).Distinct().OrderBy(x => x).ToArray());

        // bare's type has no union.
        _host.ActiveUIDocument.Selection.PresetPick(bare.Id);
        handler.Raise(new CopyArrayEntity { Distance = 3 });
        // The error goes on to a WinForms message box, which cannot open here.
        Assert.ThrowsAny<Exception>(() => _host.Idle());
        // bare is left whole, with one section on its line.
        Assert.True(bare.IsValidObject);
        Assert.Single(Sections(5));
    }
}
