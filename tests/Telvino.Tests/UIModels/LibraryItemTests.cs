/*
 * Tests LibraryItem equality, hashing, cloning and storage path, using one builder whose defaults
 * vary only by id and category.
 */
using Telvino.Update.UI.Models;
using Xunit;

namespace Telvino.Tests.UIModels;

public class LibraryItemTests
{
    private static LibraryItem Item(string id = "1", string category = "Hangers") => new()
    {
        Id = id,
        Name = "Trapeze",
        FamilyType = FamilyType.Component,
        SystemType = "Electrical",
        Category = category,
        CategoryType = "Trapeze",
        CategorySubtype = null,
        RfaFileLink = $"https://storage.example/families/US/{category}/Trapeze/Trapeze.rfa",
        Types = new[] { "1\"", "2\"" },
        RefDocuments = new List<ReferenceDocumentItem>(),
        IsLoaded = true
    };

    [Fact]
    public void ServerAndLocalCopiesMatchOnTheirKeysOnly()
    {
        // Equality ignores Id, RfaFileLink and IsFavorite, so a local copy matches its server copy
        // and List.Contains finds it, but a different Category breaks the match.
        var server = Item(id: "1");
        var local = Item(id: "2");
        local.RfaFileLink = null;
        local.IsFavorite = true;

        Assert.True(server.Equals(local));
        Assert.Equal(server.GetHashCode(), local.GetHashCode());
        Assert.Contains(local, new List<LibraryItem> { server });
        Assert.False(server.Equals(Item(category: "Supports")));
        Assert.False(server.Equals(null));
    }

    [Fact]
    public void CloneCopiesTypesButSharesDocuments()
    {
        var original = Item();
        // The clone gets its own Types array but shares the RefDocuments list, and it stays equal
        // after IsLoaded or a type changes.
        var clone = (LibraryItem)original.Clone();

        clone.IsLoaded = false;
        clone.Types[0] = "3\"";

        Assert.Equal(original, clone);
        Assert.True(original.IsLoaded);
        Assert.Equal("1\"", original.Types[0]);
        Assert.Same(original.RefDocuments, clone.RefDocuments);
        Assert.Equal(original.RfaFileLink, clone.RfaFileLink);
    }

    [Fact]
    public void RelativeStorageUriIsTheFamilyFolderBelowTheContainer()
    {
        // The default link's path is families/US/Hangers/Trapeze/Trapeze.rfa, and the result drops
        // its first segment and the file name.
        Assert.Equal("US/Hangers/Trapeze", Item().GetRelativeStorageUri());
    }
}
