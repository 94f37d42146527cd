using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;
using Telvino.Update.Plugin;
using Telvino.Update.SharedResources;
using Xunit;

namespace Telvino.Tests.Toolbar;

/// <summary>
/// The ribbon's pane buttons run as Revit runs them: each shows its own pane. The panes' WPF pages
/// don't run here, so plain providers stand in for them under the ids the start registers.
/// </summary>
public class ToolbarCommandTests
{
    private class HiddenPane : IDockablePaneProvider
    {
        public void SetupDockablePane(DockablePaneProviderData data) => data.VisibleByDefault = false;
    }

    private static readonly DockablePaneId FamilyPane = new(new Guid(ResourcesManager.RibbonData.PaneId));
    private static readonly DockablePaneId HangerPane = new(new Guid(ResourcesManager.RibbonData.HangerPaneId));

    [Theory]
    [InlineData(typeof(HangerPanelCommand), true)]
    [InlineData(typeof(HangerManagerCommand), false)]
    public void PaneCommand_ShowsItsOwnPane(Type commandType, bool familyPane)
    {
        var host = new Host();
        host.UIControlledApplication.RegisterDockablePane(FamilyPane, "family browser", new HiddenPane());
        host.UIControlledApplication.RegisterDockablePane(HangerPane, "hanger configurator", new HiddenPane());

        Assert.Equal(Result.Succeeded, host.RunCommand((IExternalCommand)Activator.CreateInstance(commandType)!, out _));
        Assert.Equal(familyPane, host.UIApplication.GetDockablePane(FamilyPane).IsShown());
        Assert.Equal(!familyPane, host.UIApplication.GetDockablePane(HangerPane).IsShown());
    }

    [Fact]
    public void PaneCommand_PaneNotRegistered_FailsWithMessage()
    {
        var host = new Host();

        Assert.Equal(Result.Failed, host.RunCommand(new HangerPanelCommand(), out string message));
        Assert.False(string.IsNullOrEmpty(message));
    }
}
