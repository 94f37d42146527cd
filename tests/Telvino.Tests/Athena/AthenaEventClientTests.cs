/*
 * Checks the Athena event client through its factory and through AddAthenaEventClient, with a fake
 * HttpMessageHandler in place of the network. The handler keeps the last request and its body,
 * waits an optional delay that honours cancellation, and answers with a chosen status and the body
 * "evt-42". The tests cover the posted JSON array and its X-Api-Key header, blank input refused
 * before any request, HTTP failures and cancellation turned into failed results, config validation
 * in the factory, and registration where validation waits until the client is resolved.
 */
using System.Net;
using Brinovel.Athena.Library.Client;
using Brinovel.Athena.Library.Client.Contracts;
using Brinovel.Athena.Library.Client.Extensions;
using Brinovel.Athena.Library.Client.Factories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Telvino.Tests.Athena;

public class AthenaEventClientTests
{
    /// <summary>
    /// Fields are public so a test can read them after the call; Request stays null when nothing
    /// was sent.
    /// </summary>
    private sealed class Handler : HttpMessageHandler
    {
        public HttpRequestMessage Request;
        public string Body;
        public HttpStatusCode Status = HttpStatusCode.OK;
        public TimeSpan Delay = TimeSpan.Zero;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // The body is read before the delay, so it is captured even when the delay is then
            // cancelled.
            Body = await request.Content.ReadAsStringAsync(cancellationToken);
            // With Delay set above the client's timeout, the timeout cancels this wait, and that
            // path is tested.
            await Task.Delay(Delay, cancellationToken);
            return new HttpResponseMessage(Status) { Content = new StringContent("evt-42") };
        }
    }

    /// <summary>
    /// TimeoutInSeconds is a string of whole seconds; "30" is accepted and becomes a 30 s
    /// HttpClient timeout.
    /// </summary>
    private static AthenaEventClientConfig Config(string timeout = "30") =>
        new() { ApiKey = "key-1", ProjectName = "Telvino", ProjectId = 7, TimeoutInSeconds = timeout };

    [Fact]
    public async Task SendEventAsync_posts_one_event_and_returns_the_body_as_id()
    {
        var handler = new Handler();
        var client = AthenaEventClientFactory.Create(Config(), new HttpClient(handler));

        var result = await client.SendEventAsync("opened", "project", userId: "u1");

        Assert.True(result.Success);
        Assert.Equal("evt-42", result.EventId);
        Assert.Null(result.ErrorMessage);
        Assert.Equal("https://events.example/api/project-events/record-many", handler.Request.RequestUri.ToString());
        Assert.Equal("key-1", handler.Request.Headers.GetValues("X-Api-Key").Single());
        // The body must be a JSON array of exactly one event; Single throws for zero or several
        // items.
        var item = (JObject)JArray.Parse(handler.Body).Single();
        Assert.Equal(7, (int)item["ProjectId"]);
        Assert.Equal("opened", (string)item["key"]);
        Assert.Equal("u1", (string)item["userId"]);
        // A url that was not given is still sent, as an explicit JSON null.
        Assert.Equal(JTokenType.Null, item["url"].Type);
    }

    /// <summary>
    /// A key of only whitespace counts as blank, just as an empty value does.
    /// </summary>
    [Theory]
    [InlineData(" ", "v", "Invalid input: Key cannot be null or empty.")]
    [InlineData("k", "", "Invalid input: Value cannot be null or empty.")]
    public async Task SendEventAsync_turns_blank_input_into_a_failure_without_a_request(string key, string value, string expected)
    {
        var handler = new Handler();
        var client = AthenaEventClientFactory.Create(Config(), new HttpClient(handler));

        var result = await client.SendEventAsync(key, value);

        Assert.False(result.Success);
        Assert.Null(result.EventId);
        Assert.StartsWith(expected, result.ErrorMessage);
        // A null Request proves the handler was never called.
        Assert.Null(handler.Request);
    }

    [Fact]
    public async Task SendEventAsync_reports_a_non_success_status_and_cancellation()
    {
        var handler = new Handler { Status = HttpStatusCode.InternalServerError };
        var client = AthenaEventClientFactory.Create(Config(), new HttpClient(handler));

        var failed = await client.SendEventAsync("k", "v");
        Assert.False(failed.Success);
        Assert.StartsWith("HTTP error: ", failed.ErrorMessage);

        // An already-cancelled token yields the same message as a timeout, checked at 705.
        var canceled = await client.SendEventAsync("k", "v", cancellationToken: new CancellationToken(true));
        Assert.False(canceled.Success);
        Assert.Equal("Operation was canceled.", canceled.ErrorMessage);
    }

    /// <summary>
    /// ProjectId 0 counts as missing; "00:00:30" is refused as not a number of seconds; "-5" parses
    /// but is rejected as not above zero.
    /// </summary>
    [Theory]
    [InlineData("", "Telvino", 7, "30", "ApiKey is required.")]
    [InlineData("k", " ", 7, "30", "ProjectName is required.")]
    [InlineData("k", "Telvino", 0, "30", "ProjectId is required.")]
    [InlineData("k", "Telvino", 7, "", "TimeoutInSeconds is required.")]
    [InlineData("k", "Telvino", 7, "00:00:30", "TimeoutInSeconds must be a number of seconds.")]
    [InlineData("k", "Telvino", 7, "-5", "Timeout must be greater than zero.")]
    public void Factory_refuses_an_invalid_config_and_leaves_the_client_untouched(string apiKey, string project, int id, string timeout, string expected)
    {
        var httpClient = new HttpClient();
        var config = new AthenaEventClientConfig { ApiKey = apiKey, ProjectName = project, ProjectId = id, TimeoutInSeconds = timeout };

        var error = Assert.Throws<InvalidOperationException>(() => AthenaEventClientFactory.Create(config, httpClient));

        Assert.Equal(expected, error.Message);
        // BaseAddress still null shows validation fails before the client is changed; the valid
        // call at 676 then sets the timeout on that same client.
        Assert.Null(httpClient.BaseAddress);
        Assert.Throws<ArgumentNullException>(() => AthenaEventClientFactory.Create(Config(), null));
        AthenaEventClientFactory.Create(Config("30"), httpClient);
        Assert.Equal(TimeSpan.FromSeconds(30), httpClient.Timeout);
    }

    private static ServiceProvider Services(AthenaEventClientConfig config, Handler handler)
    {
        var services = new ServiceCollection();
        services.AddAthenaEventClient(c =>
        {
            c.ApiKey = config.ApiKey;
            c.ProjectName = config.ProjectName;
            c.ProjectId = config.ProjectId;
            c.TimeoutInSeconds = config.TimeoutInSeconds;
        });
        // ConfigureAll reaches every named HttpClient, so the client registered by
        // AddAthenaEventClient sends through the fake handler.
        services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.PrimaryHandler = handler));
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task AddAthenaEventClient_sets_base_address_header_and_timeout()
    {
        // A 10 s delay against a 1 s timeout means the request is cancelled by the client's
        // timeout, about 1 s into the test.
        var handler = new Handler { Delay = TimeSpan.FromSeconds(10) };
        using var provider = Services(Config("1"), handler);

        var client = provider.GetRequiredService<IAthenaEventClient>();
        var result = await client.SendEventAsync("k", "v");

        Assert.Equal("https://events.example/api/project-events/record-many", handler.Request.RequestUri.ToString());
        Assert.Equal("key-1", handler.Request.Headers.GetValues("X-Api-Key").Single());
        Assert.Equal("Operation was canceled.", result.ErrorMessage);
    }

    [Fact]
    public void AddAthenaEventClient_validates_when_the_client_is_resolved()
    {
        // The config lacks TimeoutInSeconds; registration succeeds, and the error comes only when
        // the client is resolved.
        using var provider = Services(new AthenaEventClientConfig { ApiKey = "k", ProjectName = "p", ProjectId = 1 }, new Handler());

        var error = Assert.Throws<InvalidOperationException>(() => provider.GetRequiredService<IAthenaEventClient>());
        Assert.Equal("TimeoutInSeconds is required.", error.Message);
    }
}
