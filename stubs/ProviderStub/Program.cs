// STAND-IN for the AI providers and the subscription gateway (see ProviderStubServer.cs); every answer
// is computed from the request it answers. Started by hand:
//   dotnet run --project stubs/ProviderStub --urls http://127.0.0.1:5080
using QuareVo.Stubs.ProviderStub;

await using var server = new ProviderStubServer(args);
await server.RunAsync();
