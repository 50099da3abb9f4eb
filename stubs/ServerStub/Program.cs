// Stand-in for the backend server, for development and tests. It is not the real server.
// Start it with `dotnet run --project stubs/ServerStub --urls http://localhost:5080`; see StubServer.cs.
StubServer.Create(args).Run();
