// Starts the stand-in server from the command line:
//   dotnet run --project stubs/Servers -- <installer folder> [port]
// then set WELVIRO_SERVER_BASE=http://127.0.0.1:<port> before starting the program.
using StandInServers;

var folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
var port = args.Length > 1 ? int.Parse(args[1]) : 5123;
using var server = new StandInServer(folder, port);
Console.WriteLine($"Stand-in server on {server.BaseAddress} (installers from {Path.GetFullPath(folder)}); Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
