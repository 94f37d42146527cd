/*
 * Contract for sending one event identified by key and value; the AthenaEventClient implementation
 * reports failures inside AthenaEventResult instead of throwing.
 */
using Brinovel.Athena.Library.Client.Results;

namespace Brinovel.Athena.Library.Client.Contracts;

public interface IAthenaEventClient
{
    Task<AthenaEventResult> SendEventAsync(
        string key,
        string value,
        bool isProduction = false,
        string? jsonValue = null,
        string? userId = null,
        string? clientId = null,
        string? url = null,
        CancellationToken cancellationToken = default
    );
}
