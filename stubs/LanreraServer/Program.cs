// Stand-in for the Lanrera server: a small in-memory ASP.NET Core app that answers the routes the client
// calls (sign-in, account links, AI, organisations, workflow sync, diagnostics, telemetry). Not the real
// server rebuilt. Start: dotnet run --project stubs/LanreraServer -- http://127.0.0.1:5080
using LanreraServer;

var url = args.FirstOrDefault() ?? "http://127.0.0.1:5080";
var app = StubServer.Build(url);
app.Run();
