// Stand-in for the Hermes backend (HTTP and WebSocket) and for the Facebook Graph and Twitter API
// calls that the app makes. State is kept in memory; articles come from articles.json, and their pages
// and images are served here too. Listens on 127.0.0.1 only: dotnet run --project stubs/Server -- PORT
using System;
using Hermes.Server;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var app = HermesServer.Build(port);
Console.WriteLine($"Hermes stand-in server on http://127.0.0.1:{port} (WebSocket ws://127.0.0.1:{port}/ws)");
app.Run();
