/*
 * Checks that the values exposed by SharedParameters, ActivationRecources, ExtensibleStorage and
 * Resource come from the embedded resources. It also checks that the shared parameter data lists
 * its two parameters.
 */
using Newtonsoft.Json.Linq;
using Telvino.Update.SharedResource;
using Telvino.Update.SharedResources;
using Xunit;

namespace Telvino.Tests.SharedResources;

public class ResourceTests
{
    [Fact]
    public void Variables_are_read_from_the_embedded_resources()
    {
        Assert.Equal("Part Number", SharedParameters.PartNumberParam);
        Assert.Equal(new Guid("db45466c-72fb-4570-a630-e893d56180d7"), SharedParameters.TradeSizeGuid);
        Assert.Equal("http://localhost:5858/api", ActivationRecources.AzureAPIBaseURL);
        Assert.Equal("Trade_Data", ExtensibleStorage.TradeDataFieldName);
        Assert.True(Resource.IsProductionEnvironment());
        // An unknown key gives null rather than throwing.
        Assert.Null(Resource.GetVariable("NoSuchKey"));
    }

    [Fact]
    public void Shared_parameter_file_lists_the_two_named_parameters()
    {
        // The data is UTF-8 JSON: an array of objects with Name and Guid. The part number entry
        // must come before trade size.
        var parameters = JArray.Parse(System.Text.Encoding.UTF8.GetString(SharedParameters.SharedParameterData));

        Assert.Equal(
            new[] { (SharedParameters.PartNumberParam, SharedParameters.PartNumberGuid), (SharedParameters.TradeSizeParam, SharedParameters.TradeSizeGuid) },
            parameters.Select(p => ((string)p["Name"], (Guid)p["Guid"])));
    }
}
