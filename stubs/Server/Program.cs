// Starts the backend stand-in for a person: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using SolreTor.Server;

var url = new ConfigurationBuilder().AddCommandLine(args).Build()["urls"] ?? "http://127.0.0.1:5080";
await using var server = await BackendServer.StartAsync(url);
Console.WriteLine($"Backend stand-in listening on {server.Url}");
await server.WaitForShutdownAsync();
