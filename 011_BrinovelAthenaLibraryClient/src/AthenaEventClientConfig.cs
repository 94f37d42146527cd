namespace Brinovel.Athena.Library.Client;

/// <summary>
/// Client settings. All of them must pass Validate before a client is built.
/// </summary>
public sealed class AthenaEventClientConfig
{
    public string ApiKey { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public int ProjectId { get; set; }
    /// <summary>
    /// Validate expects a TimeSpan string such as "00:00:30", and the value must be positive.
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

        // Zero is the unset default, so it counts as missing.
        if (ProjectId == 0)
            throw new InvalidOperationException("ProjectId is required.");

        if (string.IsNullOrWhiteSpace(TimeoutInSeconds))
            throw new InvalidOperationException("TimeoutInSeconds is required.");

        if (!TimeSpan.TryParse(TimeoutInSeconds, out var parsedTimeout))
            throw new InvalidOperationException("TimeoutInSeconds must be in the format '00:00:00'.");

        if (parsedTimeout <= TimeSpan.Zero)
            throw new InvalidOperationException("Timeout must be greater than zero.");
    }
}
