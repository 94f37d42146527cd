/*
 * Tests how FamilyTreeViewItem works out a three-state check from its leaves and carries changes
 * down to its children and up to its parents, with null meaning a mix.
 */
using Telvino.Update.UI.Models;
using Xunit;

namespace Telvino.Tests.UIModels;

public class FamilyTreeViewItemTests
{
    // Built the way DataSource builds it: leaves first, each parent verified after its children.
    private static FamilyTreeViewItem Tree(params bool[] leaves)
    {
        var category = new FamilyTreeViewItem("Hangers")
        {
            Children = leaves.Select((loaded, i) => new FamilyTreeViewItem($"Family {i}") { IsChecked = loaded }).ToList()
        };
        category.VerifyCheckState();
        var root = new FamilyTreeViewItem("Electrical") { Children = new List<FamilyTreeViewItem> { category } };
        root.VerifyCheckState();
        root.Initialize();
        return root;
    }

    [Fact]
    public void BuiltStateIsWorkedOutFromTheLeaves()
    {
        // With one leaf loaded and one not, the category is mixed, so the root reads null.
        Assert.Null(Tree(true, false).IsChecked);
        Assert.True(Tree(true, true).IsChecked);
        Assert.False(Tree(false, false).IsChecked);
    }

    [Fact]
    public void CheckingABranchReachesDownAndUp()
    {
        var root = Tree(false, false);
        var category = root.Children[0];

        root.IsChecked = true;
        Assert.All(category.Children, leaf => Assert.True(leaf.IsChecked));

        // Clearing one leaf makes both the category and the root mixed. Clearing the other leaf
        // too brings both to false.
        category.Children[1].IsChecked = false;
        Assert.Null(category.IsChecked);
        Assert.Null(root.IsChecked);

        category.Children[0].IsChecked = false;
        Assert.False(root.IsChecked);
    }
}
