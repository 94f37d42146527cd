/*
 * Posts one event to the Athena record-many endpoint and turns every outcome into an
 * AthenaEventResult instead of throwing. The factory or the DI extension supplies the HttpClient
 * with its base address, API key header and timeout already set. The config supplies the project
 * id that goes into each body. The client owns the HttpClient and disposes it.
 */
using Newtonsoft.Json;
using System.Text;
using Brinovel.Athena.Library.Client.Contracts;
using Brinovel.Athena.Library.Client.Results;

namespace Brinovel.Athena.Library.Client;

public sealed class AthenaEventClient : IAthenaEventClient, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly AthenaEventClientConfig _config;
    private const string RecordProjectEventUrl = "/api/project-events/record-many";

    public AthenaEventClient(HttpClient httpClient, AthenaEventClientConfig config)
    {
        _httpClient = httpClient;
        _config = config;
    }

    /// <summary>
    /// Sends an event to the Athena service.
    /// </summary>
    public async Task<AthenaEventResult> SendEventAsync(
        string key,
        string value,
        bool isProduction = false,
        string? jsonValue = null,
        string? userId = null,
        string? clientId = null,
        string? url = null,
        CancellationToken cancellationToken = default
    )
    {
        try
        {
            // These checks throw inside the try block, so bad input comes back as an "Invalid
            // input" failure result rather than as an exception.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("Key cannot be null or empty.", nameof(key));
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(value));
            }

            // The endpoint takes a batch, so the single event is wrapped in a one-element array:
            // ProjectId 7, key "signup" and value "ok" serialize as
            // [{"ProjectId":7,"key":"signup","value":"ok","isProduction":false,"jsonValue":null,...}].
            var body = new[]
            {
                new
                {
                    _config.ProjectId,
                    key,
                    value,
                    isProduction,
                    jsonValue,
                    userId,
                    clientId,
                    url
                }
            };

            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync(RecordProjectEventUrl, content, cancellationToken);
            // A non-2xx status throws HttpRequestException, which becomes an "HTTP error" result;
            // on success the raw response body becomes EventId.
            response.EnsureSuccessStatusCode();
            return AthenaEventResult.CreateSuccess(await response.Content.ReadAsStringAsync(cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // This is also reached when the HttpClient timeout elapses, because its
            // TaskCanceledException derives from OperationCanceledException.
            return AthenaEventResult.CreateFailure("Operation was canceled.");

        }
        catch (ArgumentException ex)
        {
            return AthenaEventResult.CreateFailure("Invalid input: " + ex.Message);
        }
        catch (HttpRequestException ex)
        {
            return AthenaEventResult.CreateFailure("HTTP error: " + ex.Message);

        }
        catch (Exception ex)
        {
            return AthenaEventResult.CreateFailure("An unexpected error occurred: " + ex.Message);
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
