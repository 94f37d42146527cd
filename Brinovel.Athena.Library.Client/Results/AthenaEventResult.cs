/*
 * Outcome of one send: on success EventId holds the raw response body and ErrorMessage is null; on
 * failure it is the reverse, with a prefix naming the kind of error.
 */
namespace Brinovel.Athena.Library.Client.Results;

public class AthenaEventResult
{
    public bool Success { get; set; }
    public string? EventId { get; set; }
    public string? ErrorMessage { get; set; }

    internal static AthenaEventResult CreateSuccess(string eventId)
    {
        return new AthenaEventResult
        {
            Success = true,
            EventId = eventId,
            ErrorMessage = null
        };
    }

    internal static AthenaEventResult CreateFailure(string errorMessage)
    {
        return new AthenaEventResult
        {
            Success = false,
            EventId = null,
            ErrorMessage = errorMessage
        };
    }
}
