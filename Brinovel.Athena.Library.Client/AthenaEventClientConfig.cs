/*
 * Holds the settings the client needs and checks them before an HttpClient is configured. Validate
 * throws InvalidOperationException on the first rule that fails, in this order: key, name, id,
 * timeout.
 */
using System.Globalization;

namespace Brinovel.Athena.Library.Client;

public sealed class AthenaEventClientConfig
{
    public string ApiKey { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public int ProjectId { get; set; }
    /// <summary>
    /// Validate expects a number of seconds such as "30" (invariant culture), and the value must be positive.
    /// </summary>
    public string TimeoutInSeconds { get; set; } = string.Empty;

    /// <summary>
    /// Validates the configuration, called internally 
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    internal void Validate()
    {
        if (string.IsNullOrWhiteSpace(ApiKey))
            throw new InvalidOperationException("ApiKey is required.");

        if (string.IsNullOrWhiteSpace(ProjectName))
            throw new InvalidOperationException("ProjectName is required.");

        // Only zero is rejected, so a negative id passes.
        if (ProjectId == 0)
            throw new InvalidOperationException("ProjectId is required.");

        if (string.IsNullOrWhiteSpace(TimeoutInSeconds))
            throw new InvalidOperationException("TimeoutInSeconds is required.");

        // Float allows "0.5" and AllowThousands lets "1,000" parse as 1000, while text such as
        // "30s" fails here.
        if (!double.TryParse(TimeoutInSeconds, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsedTimeout))
            throw new InvalidOperationException("TimeoutInSeconds must be a number of seconds.");

        // A value like "-5" parses above but is rejected here.
        if (parsedTimeout <= 0)
            throw new InvalidOperationException("Timeout must be greater than zero.");
    }
}
