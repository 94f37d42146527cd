/*
 * Runs the conduit updater add-in inside a Host and checks what it does. Startup registers an
 * updater and builds an extensible-storage schema. Each project document created or opened gets
 * two shared parameters bound to the Conduits category, family documents are left alone, and
 * conduits get part number and trade size values from trade data stored on their types. The
 * constructor points HOME at a fresh temporary folder before starting the add-in, and Dispose
 * shuts the add-in down before putting HOME back. Bound and AssertBindsTelvinoParameters read
 * bindings back, while Define writes shared parameter definitions into a chosen file.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;
using Telvino.Update.ConduitCableUpdater;
using Telvino.Update.SharedResources;
using Xunit;

namespace Telvino.Tests.ConduitUpdater;

/// <summary>
/// HOME is a process-wide variable, and the updater registry and schema list are global, so tests
/// in this collection must not run side by side.
/// </summary>
[CollectionDefinition(nameof(ConduitUpdaterTests), DisableParallelization = true)]
public class ConduitUpdaterCollection
{
}

/// <summary>
/// The conduit updater add-in as the stand-in host starts it. Each test gets its own HOME (the
/// add-in writes its shared parameter file under ApplicationData) and shuts the add-in down.
/// </summary>
[Collection(nameof(ConduitUpdaterTests))]
public class ConduitUpdaterTests : IDisposable
{
    private static readonly Guid AddInGuid = new("6019A758-493C-4918-921B-74EA920AF2F5");
    /// <summary>
    /// The id the registration checks look up, built with the add-in GUID in both places.
    /// </summary>
    private static readonly UpdaterId UpdaterId = new(new AddInId(AddInGuid), AddInGuid);
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Kept for Dispose. If HOME was unset this is null, and setting null removes the variable
    /// again.
    /// </summary>
    private readonly string _previousHome = Environment.GetEnvironmentVariable("HOME");
    private readonly Host _host;

    public ConduitUpdaterTests()
    {
        // Off Windows, .NET resolves ApplicationData under HOME/.config unless XDG_CONFIG_HOME is
        // set, so HOME must change before the add-in starts, and the .config folder is made next.
        Environment.SetEnvironmentVariable("HOME", _home);
        Directory.CreateDirectory(Path.Combine(_home, ".config"));
        // The add-in's folder, which its installation makes.
        Directory.CreateDirectory(UIResources.TelvinoPath);
        _host = new Host();
        // A startup result other than Succeeded fails the test in its constructor, before any test
        // body runs.
        Assert.Equal(Result.Succeeded, _host.StartAddIn(new ExternalApplication(), AddInGuid));
    }

    public void Dispose()
    {
        // The add-in is shut down while HOME still points at the test folder.
        _host.ShutDown();
        Environment.SetEnvironmentVariable("HOME", _previousHome);
    }

    /// <summary>
    /// Where the add-in keeps its own shared parameter file, under the add-in folder in the test
    /// HOME.
    /// </summary>
    private static string TelvinoFile => Path.Combine(UIResources.TelvinoPath, SharedParameters.SharedParameterFile);

    /// <summary>
    /// Lists every parameter binding as its shared parameter's name, GUID and hide-when-empty flag.
    /// On the way it asserts that each is an instance binding to the Conduits category alone. A
    /// binding whose definition is not a shared parameter element fails the cast.
    /// </summary>
    private static List<(string Name, Guid Guid, bool Hide)> Bound(Document document)
    {
        var bound = new List<(string, Guid, bool)>();
        var iterator = document.ParameterBindings.ForwardIterator();
        while (iterator.MoveNext())
        {
            var element = (SharedParameterElement)document.GetElement(((InternalDefinition)iterator.Key).Id);
            Assert.Equal(["Conduits"], ((InstanceBinding)iterator.Current).Categories.Select(c => c.Name));
            bound.Add((element.Name, element.GuidValue, element.ShouldHideWhenNoValue()));
        }
        return bound;
    }

    /// <summary>
    /// Sorted by name and compared whole, so a missing, extra or duplicated binding, or one that
    /// shows when empty, fails.
    /// </summary>
    private static void AssertBindsTelvinoParameters(Document document) => Assert.Equal(
        [("Part Number", SharedParameters.PartNumberGuid, true), ("Trade Size", SharedParameters.TradeSizeGuid, true)],
        Bound(document).OrderBy(b => b.Name));

    /// <summary>
    /// Writes one text definition with the given GUID and flags into file, creating the file and
    /// group as needed, and returns it for binding.
    /// </summary>
    private ExternalDefinition Define(string file, string group, Guid guid, string name, bool hideWhenNoValue = true, bool userModifiable = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // Appending nothing creates the file if it is missing and leaves any existing definitions
        // untouched.
        File.AppendAllText(file, "");
        _host.Application.SharedParametersFilename = file;
        var definitionFile = _host.Application.OpenSharedParameterFile();
        // get_Item gives null for an absent group, which is then created; a later call with the
        // same group reuses it.
        var definitionGroup = definitionFile.Groups.get_Item(group) ?? definitionFile.Groups.Create(group);
        var definition = (ExternalDefinition)definitionGroup.Definitions.Create(new ExternalDefinitionCreationOptions(name, SpecTypeId.String.Text)
        {
            GUID = guid, HideWhenNoValue = hideWhenNoValue, UserModifiable = userModifiable
        });
        _host.Application.SharedParametersFilename = "";
        return definition;
    }

    [Fact]
    public void OnStartupRegistersTheUpdaterAndBuildsTheSchemaOnce()
    {
        // Registration happened during the constructor's StartAddIn.
        Assert.True(UpdaterRegistry.IsUpdaterRegistered(UpdaterId));

        // A second session start finds the schema and does not build it again.
        _host.ShutDown();
        // A second start within the same test, while the schema from the first start is still
        // listed.
        Assert.Equal(Result.Succeeded, _host.StartAddIn(new ExternalApplication(), AddInGuid));

        // Single fails if the restart added a second schema with this GUID, which is how building
        // once is checked.
        var schema = Schema.ListSchemas().Single(s => s.GUID == new Guid("a3a7a652-7ed9-4964-a878-31eec590c5ce"));
        Assert.Equal(("Telvino_Hanger_Wizard", "Telvino", AccessLevel.Vendor), (schema.SchemaName, schema.VendorId, schema.ReadAccessLevel));
        Assert.Equal(typeof(string), schema.GetField("Trade_Data").ValueType);
    }

    [Fact]
    public void ProjectDocumentsGetTheSharedParametersAndTheUsersFileIsRestored()
    {
        var userFile = Path.Combine(_home, "user.txt");
        // The user's own file with a definition of their own. Its text is kept so it can be
        // compared after the add-in has used its own file.
        Define(userFile, "Mine", Guid.NewGuid(), "Own");
        var userText = File.ReadAllText(userFile);
        // The user's setting, which the add-in has to leave in place after binding its parameters
        // from its own file.
        _host.Application.SharedParametersFilename = userFile;

        var created = _host.NewProject("Created");
        // Constructed first and then opened, so the open path is tested as well as NewProject.
        var opened = new Document(_host.Application, "Opened");
        _host.Open(opened);

        AssertBindsTelvinoParameters(created);
        AssertBindsTelvinoParameters(opened);
        Assert.Contains("Part Number", File.ReadAllText(TelvinoFile));
        Assert.Equal(userFile, _host.Application.SharedParametersFilename);
        // Compared as text, so any write to the user's file fails the test.
        Assert.Equal(userText, File.ReadAllText(userFile));
    }

    [Fact]
    public void FamilyDocumentIsSkipped()
    {
        // The family flag is all that separates this document from the project documents that get
        // bindings.
        var family = new Document(_host.Application, "Family", isFamilyDocument: true);
        _host.Open(family);

        Assert.True(family.ParameterBindings.IsEmpty);
    }

    [Fact]
    public void DefinitionWithOtherSettingsIsRewrittenAndBound()
    {
        // Pre-writes a Part Number definition with the add-in's GUID and group, but
        // user-modifiable, a setting the add-in is expected not to keep.
        Define(TelvinoFile, SharedParameters.Group, SharedParameters.PartNumberGuid, "Part Number", userModifiable: true);

        var document = _host.NewProject("Project");

        // Counting lines that hold the GUID text shows whether a second definition was appended
        // instead of the first being rewritten.
        var definitions = File.ReadAllLines(TelvinoFile).Where(l => l.Contains(SharedParameters.PartNumberGuid.ToString())).ToList();
        // Pointed at the add-in's file only to read the stored definition back.
        _host.Application.SharedParametersFilename = TelvinoFile;
        var definition = (ExternalDefinition)_host.Application.OpenSharedParameterFile().Groups.get_Item(SharedParameters.Group).Definitions.get_Item("Part Number");
        Assert.Single(definitions);
        Assert.False(definition.UserModifiable);
        AssertBindsTelvinoParameters(document);
    }

    [Fact]
    public void ParameterThatShowsWhenEmptyIsUnboundAndBoundAgain()
    {
        // Built without the host, so the old binding exists before the add-in sees the document.
        var document = new Document(_host.Application, "Project");
        var categories = new CategorySet();
        categories.Insert(document.Settings.Categories.get_Item(BuiltInCategory.OST_Conduit));
        // Same GUID and name as the add-in's Part Number, but from another file and group and
        // shown when empty.
        var shown = Define(Path.Combine(_home, "old.txt"), "Old", SharedParameters.PartNumberGuid, "Part Number", hideWhenNoValue: false);
        using (var transaction = new Transaction(document, "Old binding"))
        {
            transaction.Start();
            document.ParameterBindings.Insert(shown, new InstanceBinding(categories));
            transaction.Commit();
        }
        // Kept so the test can check after opening that the add-in deleted this element rather
        // than only rebinding it.
        var oldElement = SharedParameterElement.Lookup(document, SharedParameters.PartNumberGuid);

        _host.Open(document);

        Assert.False(oldElement.IsValidObject);
        AssertBindsTelvinoParameters(document);
    }

    [Fact]
    public void OnShutdownUnregistersTheUpdaterAndStopsValidation()
    {
        // After shutdown, creating a project must neither find the updater registered nor get
        // bindings.
        _host.ShutDown();

        var document = _host.NewProject("Project");

        Assert.False(UpdaterRegistry.IsUpdaterRegistered(UpdaterId));
        Assert.True(document.ParameterBindings.IsEmpty);
    }

    [Fact]
    public void UpdaterSetsPartNumberAndTradeSizeOnAddedAndChangedConduits()
    {
        var document = new Document(_host.Application, "Project");
        // The schema the add-in built at startup, found by the same GUID the startup test checks.
        var schema = Schema.Lookup(new Guid("a3a7a652-7ed9-4964-a878-31eec590c5ce"));
        ConduitType Type(string name, string tradeData)
        {
            var type = new ConduitType(document, name);
            // A null tradeData leaves the type without an entity, which is the Plain case.
            if (tradeData != null)
            {
                var entity = new Entity(schema);
                entity.Set("Trade_Data", tradeData);
                type.SetEntity(entity);
            }
            return type;
        }
        Conduit[] conduits;
        using (var transaction = new Transaction(document, "Load"))
        {
            transaction.Start();
            // Diameters are in feet and match Size in inches, so a 0.75 / 12 ft diameter picks the
            // 0.75 entry and its code.
            var emt = Type("EMT", """{"Name":"EMT","TradeType":"Conduit","Sizes":[{"Code":"EMT-050","Size":0.5},{"Code":"EMT-075","Size":0.75}]}""");
            var cable = Type("MC", """{"Name":"MC","TradeType":"Cable","Sizes":[{"Code":"MC-12","Size":0.5,"TradeSize":"12/2"}]}""");
            var plain = Type("Plain", null);
            transaction.Commit();
            // Four conduits, two of the EMT type, each 10 ft long with a 0.5 / 12 ft diameter, all
            // made before the document is opened.
            conduits = new[] { emt, emt, cable, plain }.Select(t => new Conduit(document, t.Id, XYZ.Zero, new XYZ(10, 0, 0), ElementId.InvalidElementId, 0.5 / 12)).ToArray();
        }
        // Opening attaches the add-in. Conduits already present get no values until a triggering
        // change, as the second conduit shows.
        _host.Open(document);
        // Joins part number and trade size with a space; unset values render as empty, giving a
        // lone space.
        string Values(Conduit conduit) => $"{conduit.get_Parameter(SharedParameters.PartNumberGuid).AsString()} {conduit.get_Parameter(SharedParameters.TradeSizeGuid).AsString()}";

        using (var transaction = new Transaction(document, "Change"))
        {
            transaction.Start();
            // EMT at 0.75 in, expected to get EMT-075 and 0.75.
            conduits[0].get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).Set(0.75 / 12);
            // Only the instance comments change, which does not trigger the updater, so this
            // conduit stays unset.
            conduits[1].get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("not a trigger");
            // The cable entry's TradeSize text, 12/2, takes the place of the number.
            conduits[2].get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).Set(0.5 / 12);
            // This type has no trade data, so both parameters are expected to get --.
            conduits[3].get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).Set(0.75 / 12);
            transaction.Commit();
        }
        Conduit added;
        using (var transaction = new Transaction(document, "Add"))
        {
            transaction.Start();
            // A new EMT conduit whose diameter is set in the same transaction, expected to match
            // the 0.5 entry.
            added = Conduit.Create(document, conduits[0].GetTypeId(), XYZ.Zero, new XYZ(0, 10, 0), ElementId.InvalidElementId);
            added.Diameter = 0.5 / 12;
            transaction.Commit();
        }

        Assert.Equal(["EMT-075 0.75", " ", "MC-12 12/2", "-- --", "EMT-050 0.5"], conduits.Append(added).Select(Values));

        // Editing a conduit type's comments updates the conduits of that type.
        using (var transaction = new Transaction(document, "Type comments"))
        {
            transaction.Start();
            // conduits[1] is EMT at 0.5 / 12 ft, so it now gets EMT-050 and 0.5.
            document.GetElement(conduits[1].GetTypeId()).get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS).Set("EMT");
            transaction.Commit();
        }
        Assert.Equal("EMT-050 0.5", Values(conduits[1]));
    }
}
