/*
 * Exercises the static DataSource against JSON written straight to the paths it reads: the region
 * list at LocalJson and the user library at UserJson. Item builds a library entry with defaults
 * (Strut/Trapeze, Component, one type), and Store writes entries to the region file. DataSource
 * state outlives a single test. So each test begins and ends with both files deleted, favourites
 * cleared and FullApplicationStateReset called, and tests reset again before reading files back.
 * The tests cover favourites, loaded-family expansion, the category tree, the download list,
 * saving, storage clean-up, reference documents and user-family file removal.
 */
using System.Text;
using Newtonsoft.Json;
using Telvino.Update.Activation;
using Telvino.Update.SharedResources;
using Telvino.Update.UI.Data;
using Telvino.Update.UI.Models;
using Xunit;

namespace Telvino.Tests.UI;

/// <summary>
/// The family library's state (DataSource) as the Hanger Panel and the Library Manager read it.
/// No user is ever found by the licence stand-in, so the library is the locally stored one. The
/// stored files sit under ApplicationData (HOME of the test run); DataSource is static, so these
/// tests run one after another.
/// </summary>
[Collection("DataSource")]
public class DataSourceTests : IDisposable
{
    /// <summary>
    /// Both paths come from the same helper, one keyed by the current region and one by the
    /// user-library value.
    /// </summary>
    private static string LocalJson => UIResources.RegionFamilyStorageConfigPath(Authorization.Region);
    private static string UserJson => UIResources.RegionFamilyStorageConfigPath(Authorization.UserLibraryAfixUsedAsRegion);

    public DataSourceTests()
    {
        // ApplicationData is empty (and the paths relative) while the folder does not exist.
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        // File.Delete does not throw for a missing file, so these lines work on a first run too.
        File.Delete(LocalJson);
        File.Delete(UserJson);
        // The same clear-then-reset pair is repeated in Dispose and in tests that need the files
        // read anew.
        DataSource.SetFavoriteFamilies(null);
        DataSource.FullApplicationStateReset();
    }

    public void Dispose()
    {
        File.Delete(LocalJson);
        File.Delete(UserJson);
        DataSource.SetFavoriteFamilies(null);
        DataSource.FullApplicationStateReset();
    }

    /// <summary>
    /// RfaFileLink and PreviewImageLink are built from category and name. Types defaults to one
    /// entry and Fittings to null.
    /// </summary>
    private static LibraryItem Item(string name, bool loaded, string category = "Strut", string categoryType = "Trapeze",
        FamilyType familyType = FamilyType.Component, string[] types = null, string[] fittings = null) => new()
    {
        Id = name,
        Name = name,
        FamilyType = familyType,
        SystemType = "Electrical",
        Category = category,
        CategoryType = categoryType,
        RfaFileLink = $"http://localhost:5858/storage/Product/US/{category}/{name}/{name}.rfa",
        PreviewImageLink = $"http://localhost:5858/storage/Product/US/{category}/{name}/{name}.png",
        Types = types ?? new[] { "Type 1" },
        IsLoaded = loaded,
        Fittings = fittings
    };

    private static void Store(params LibraryItem[] items) => File.WriteAllText(LocalJson, JsonConvert.SerializeObject(items));

    /// <summary>
    /// Only the first four arguments and the final flag, set to true, carry values.
    /// </summary>
    private static FamilyItem Favourite(string name) =>
        new(name, name, FamilyType.Component, "Electrical", null, null, null, null, null, null, null, null, null, null, true);

    [Fact]
    public void UnactivatedStateIsTheStoredListWithTheFavouritesSet()
    {
        var a = Item("A", loaded: true);
        var b = Item("B", loaded: false);
        b.IsFavorite = true;
        Store(a, b);

        // Until favourites are set, the stored flags hold.
        var stored = DataSource.GetCurrentStateLibraryItems();
        Assert.Equal(new[] { "A", "B" }, stored.Select(li => li.Name));
        Assert.Equal(new[] { false, true }, stored.Select(li => li.IsFavorite));
        Assert.Equal(new bool?[] { true, false }, stored.Select(li => li.IsLoaded));

        // After the reset, setting A as the only favourite overrides the stored flags, so A
        // becomes true and B false.
        DataSource.FullApplicationStateReset();
        DataSource.SetFavoriteFamilies(new List<FamilyItem> { Favourite("A") });
        Assert.Equal(new[] { true, false }, DataSource.GetCurrentStateLibraryItems().Select(li => li.IsFavorite));
    }

    [Fact]
    public void LoadedFamiliesAreOneEntryPerTypeAndTheUsersFamilies()
    {
        Store(Item("Pipe Hanger", loaded: true, familyType: FamilyType.System, types: new[] { "1/2\"" }),
              Item("Trapeze", loaded: true, types: new[] { "1\"", "2\"", "3\"" }),
              Item("Clamp", loaded: false, types: new[] { "1\"" }));
        File.WriteAllText(UserJson, JsonConvert.SerializeObject(new[]
        {
            new UserLibraryItem { Name = "Mine", FamilyType = FamilyType.UserDefined, SystemType = DataSource.UserLibraryName, RfaFilePath = "/tmp/Mine.rfa" }
        }));

        var loaded = DataSource.LoadedFamilyItems;

        // Trapeze, with three types, gives three entries, one per type carried in DiameterType.
        // The system family and the user family give one entry each with no type. The unloaded
        // Clamp gives none.
        Assert.Equal(new[] { "Pipe Hanger", "Trapeze", "Trapeze", "Trapeze", "Mine" }, loaded.Select(fi => fi.Name));
        Assert.Equal(new[] { null, "1\"", "2\"", "3\"", null }, loaded.Select(fi => fi.DiameterType));
        Assert.Equal("/tmp/Mine.rfa", loaded.Last().RfaFilePath);
        Assert.Equal(FamilyType.UserDefined, loaded.Last().FamilyType);
    }

    [Fact]
    public void TreeGroupsBySystemCategoryAndTypeCheckedAsLoaded()
    {
        Store(Item("X", loaded: true), Item("Y", loaded: false), Item("Z", loaded: true, category: "Wire Basket", categoryType: "Ladder"));

        // All three items share the Electrical system, so there is a single root.
        var system = Assert.Single(DataSource.FamilyTreeViewItems);

        Assert.Equal("Electrical", system.Name);
        // Strut mixes a loaded and an unloaded family, so Strut and the root are indeterminate
        // (null). Wire Basket holds only the loaded Z, so it is true.
        Assert.Null(system.IsChecked);
        Assert.Equal(new[] { "Strut", "Wire Basket" }, system.Children.Select(c => c.Name));
        var trapeze = Assert.Single(system.Children[0].Children);
        Assert.Equal("Trapeze", trapeze.Name);
        Assert.Equal(new[] { "X", "Y" }, trapeze.Children.Select(c => c.Name));
        Assert.Equal(new bool?[] { true, false }, trapeze.Children.Select(c => c.IsChecked));
        Assert.Null(system.Children[0].IsChecked);
        Assert.True(system.Children[1].IsChecked);
    }

    [Fact]
    public void DownloadListHoldsTheCheckedFamiliesAndTheirFittings()
    {
        // X lists one fitting, F, that is stored and one that matches no stored item.
        Store(Item("X", loaded: true, fittings: new[] { "F", "unknown" }), Item("Y", loaded: false), Item("Z", loaded: false),
              Item("F", loaded: false, category: "Fittings", categoryType: "Coupling"));
        var strut = DataSource.FamilyTreeViewItems.Single().Children.Single(c => c.Name == "Strut");

        // Checking a leaf: X was loaded and stays checked, Y is added, Z stays out.
        strut.Children.Single().Children.Single(c => c.Name == "Y").IsChecked = true;

        // X comes first with its known fitting F right after it, then the newly checked Y. The
        // unknown fitting and the unchecked Z are dropped.
        Assert.Equal(new[] { "X", "F", "Y" }, DataSource.GetLibraryItemsToDownload().Select(li => li.Name));
    }

    [Fact]
    public void SavedStateIsReadBackAsTheLocalList()
    {
        Store(Item("A", loaded: true), Item("B", loaded: true));
        DataSource.SetFavoriteFamilies(new List<FamilyItem> { Favourite("B") });
        // The adjusted list names only B, and the read-back shows A stored as not loaded.
        DataSource.AdjustCurrentStateLibraryItems(new List<LibraryItem> { Item("B", loaded: true) });

        Assert.True(DataSource.UpdateLocalLibraryItemsJson());

        // State is dropped so the values below come only from the saved file.
        DataSource.SetFavoriteFamilies(null);
        DataSource.FullApplicationStateReset();
        var readBack = DataSource.CurrentStateLibraryItems;
        Assert.Equal(new[] { "A", "B" }, readBack.Select(li => li.Name));
        Assert.Equal(new bool?[] { false, true }, readBack.Select(li => li.IsLoaded));
        // B's favourite flag was written to the file, since favourites were cleared before the
        // reset.
        Assert.Equal(new[] { false, true }, readBack.Select(li => li.IsFavorite));
    }

    [Fact]
    public void GarbageCollectorKeepsOnlyTheFilesOfLoadedFamilies()
    {
        Store(Item("A", loaded: true), Item("B", loaded: false));
        // Creates the region's storage folder that the collector cleans.
        var folder = Directory.CreateDirectory(ResourcesManager.FamilyStorageFolderPath(Authorization.CurrentRegion));
        foreach (string file in new[] { "A.rfa", "A.png", "B.rfa", "stray.txt" })
            File.WriteAllText(Path.Combine(folder.FullName, file), file);
        folder.CreateSubdirectory("old");

        // Only A is loaded, so B.rfa, the stray file and the subfolder go, while A's file and
        // preview stay.
        Assert.True(DataSource.FamilyStorageGarbageCollector());

        Assert.Equal(new[] { "A.png", "A.rfa" }, folder.GetFiles().Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Empty(folder.GetDirectories());
        // Dispose does not remove this folder, so the test deletes it itself.
        folder.Delete(true);
    }

    [Fact]
    public void ReferenceDocumentsArePairedWithTheirPngPreview()
    {
        string json = JsonConvert.SerializeObject(new[]
        {
            "http://localhost:5858/storage/Product/Trapeze/Documents/Spec.pdf",
            "/Product/Trapeze/Documents/spec.PNG",
            "http://localhost:5858/storage/Product/Trapeze/Documents/Guide.docx"
        });

        var documents = DataSource.ReadReferenceDocumentStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).ToList();

        // The PNG is not a document of its own but Spec.pdf's thumbnail, paired despite the case
        // difference in its name.
        Assert.Equal(new[] { "Spec.pdf", "Guide.docx" }, documents.Select(d => d.Name));
        // The thumbnail's relative path is prefixed with the AzureFamilyStorageBaseUrl variable.
        Assert.Equal(Resource.GetVariable("AzureFamilyStorageBaseUrl") + "/Product/Trapeze/Documents/spec.PNG", documents[0].ThumbnailUrl);
        // Guide has no PNG beside it, so it gets no thumbnail, and its URL is kept as given.
        Assert.Null(documents[1].ThumbnailUrl);
        Assert.Equal("http://localhost:5858/storage/Product/Trapeze/Documents/Guide.docx", documents[1].FileUrl);
    }

    [Fact]
    public void RemovingAUserFamilyDeletesItsFileBackupAndPreview()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        // Mine.0001.rfa should go along with Mine.rfa and Mine.png, while Other.rfa must stay.
        foreach (string file in new[] { "Mine.rfa", "Mine.0001.rfa", "Mine.png", "Other.rfa" })
            File.WriteAllText(Path.Combine(folder, file), file);

        DataSource.RemoveUserFamilyItemFiles(new UserLibraryItem
        {
            Name = "Mine",
            RfaFilePath = Path.Combine(folder, "Mine.rfa"),
            PreviewImagePath = Path.Combine(folder, "Mine.png")
        });

        Assert.Equal(new[] { "Other.rfa" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        Directory.Delete(folder, true);
    }
}
