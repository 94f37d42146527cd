// Sends one event with the Athena event client to the service at the address given as the first
// argument (for example the API stand-in: http://localhost:5858) and prints the result.
using Brinovel.Athena.Library.Client;
using Brinovel.Athena.Library.Client.Factories;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: AthenaEvents <service address>");
    return 2;
}

var config = new AthenaEventClientConfig { ApiKey = "example-key", ProjectName = "Telvino", ProjectId = 1, TimeoutInSeconds = "30" };
var httpClient = new HttpClient();
var client = AthenaEventClientFactory.Create(config, httpClient);
// The factory sets the library's own service address; the example points the client at the given one.
httpClient.BaseAddress = new Uri(args[0]);

var result = await client.SendEventAsync("ExampleEvent", "sent by examples/AthenaEvents", userId: Environment.UserName);
Console.WriteLine(result.Success ? $"event recorded, id {result.EventId}" : $"failed: {result.ErrorMessage}");
return result.Success ? 0 : 1;
