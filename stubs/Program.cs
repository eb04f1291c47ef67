// Stands in for the company's sync server (not part of the program): `dotnet run --project stubs -- --urls http://127.0.0.1:5080`.
await CymeLio.Stubs.StubHost.Build(args).RunAsync();
