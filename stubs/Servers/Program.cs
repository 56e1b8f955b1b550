// Stand-in for the QES portal (and the servers beside it): the command line.
// dotnet run --project stubs/Servers -- [--port N] [--out DIR] <PNG/JPEG files or folders of them>...
using System;
using System.Collections.Generic;
using Servers;

int port = 5180;
string outDir = "portal-out";
var documents = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else if (args[i] == "--out" && i + 1 < args.Length) outDir = args[++i];
    else documents.Add(args[i]);
}
if (documents.Count == 0) Console.WriteLine("No document files given: the portal offers no operation.");
PortalServer server;
try { server = PortalServer.Start(port, outDir, documents.ToArray()); }
catch (ArgumentException e) { Console.Error.WriteLine(e.Message); return 2; }
Console.WriteLine("Ctrl+C stops.");
server.WaitForShutdown();
server.Dispose();
return 0;
