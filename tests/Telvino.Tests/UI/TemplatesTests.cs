/*
 * Checks DataSource.GetTemplates against a fresh ApiStandIn for each test, created with the test
 * class and disposed after it. The Collection attribute stops these tests from running in parallel
 * with other tests in the same xUnit collection.
 */
using Telvino.Tests.ApiStub;
using Telvino.Update.UI.Data;
using Telvino.Update.UI.Models;
using Xunit;

namespace Telvino.Tests.UI;

/// <summary>
/// The template catalogue read from the API stand-in.
/// </summary>
[Collection(ApiCollection.Name)]
public class TemplatesTests : IDisposable
{
    private readonly ApiStandIn _api = new();

    public void Dispose() => _api.Dispose();

    [Fact]
    public void TemplatesOfTheRegionAndVersionAreRead()
    {
        Assert.True(DataSource.GetTemplates("2026", "north_america", out ICollection<TemplateItem> templates, CancellationToken.None));

        TemplateItem template = Assert.Single(templates);
        Assert.Equal("ConduitRun", template.Name);
        Assert.Equal("Conduit", template.SystemType);
        // The file link ends with the region, the version, the system type and the name, in that
        // order.
        Assert.EndsWith("/storage/Templates/north_america/2026/Conduit/ConduitRun.rte", template.AbsoluteUri);
        Assert.Equal(1, _api.Count("GET /api/GetTemplates"));
    }

    [Fact]
    public void ACancelledOrFailedRequestGivesNoTemplates()
    {
        // A token that is already cancelled gives false and a null collection, not an empty one.
        Assert.False(DataSource.GetTemplates("2026", "north_america", out var cancelled, new CancellationToken(true)));
        Assert.Null(cancelled);

        _api.Stop();
        Assert.False(DataSource.GetTemplates("2026", "north_america", out var unreachable, CancellationToken.None));
        Assert.Null(unreachable);
        _api.Start();
    }
}
