// Stand-in for the game's servers (account server, update server, social hub) in one program:
//   dotnet run --project stubs/ArenaStub -- --urls http://127.0.0.1:5080 --releases stubs/releases
var app = ArenaStub.StubHost.Create(args);
await app.StartAsync();
Console.WriteLine("ArenaStub: " + string.Join(", ", app.Urls) + " (sürümler: " + app.Services.GetRequiredService<ArenaStub.Releases>().Root + ")");
await app.WaitForShutdownAsync();
