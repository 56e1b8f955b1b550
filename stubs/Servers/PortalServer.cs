// Stand-in for the QES portal: starts the web server on 127.0.0.1, makes the test CA and the
// operations, writes the CA's PEM and the QR codes, prints the links. Tests call Start in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Servers
{
    public sealed class PortalServer : IDisposable
    {
        public const string ServicePath = "/ws";
        private WebApplication _app;
        private Portal _portal;

        /// <summary>The test CA; the enrolment hub issues its certificates with it too.</summary>
        public TestCa Ca { get; } = new TestCa("QES Portal Stand-in Test CA");
        /// <summary>http://127.0.0.1:PORT</summary>
        public string BaseUrl { get; private set; }
        /// <summary>The portal's start page: the value for WEBSIGNER_PORTAL_URL.</summary>
        public string PortalUrl => BaseUrl + "/";
        /// <summary>The proxy endpoint: the signing links' serviceLink.</summary>
        public string ServiceLink => BaseUrl + ServicePath;
        /// <summary>The CA's PEM file: the value for WEBSIGNER_TRUSTED_CA.</summary>
        public string CaPemPath { get; private set; }
        public string OutDir { get; private set; }
        public IReadOnlyList<Operation> Operations { get; private set; } = new List<Operation>();

        public Operation Find(string operationId) => Operations.FirstOrDefault(o => o.Id == operationId);

        /// <summary>The next `times` POSTs of `action` (of any action when null) get the fault.</summary>
        public void Inject(Fault fault, string action = null, int times = 1) => _portal.Inject(fault, action, times);

        /// <summary>Starts on 127.0.0.1:port (0: a free port) with the documents (PNG/JPEG files or folders of them).</summary>
        public static PortalServer Start(int port, string outDir, string[] documents)
        {
            var server = new PortalServer { OutDir = Path.GetFullPath(outDir ?? "portal-out") };
            Directory.CreateDirectory(server.OutDir);
            var operations = Operation.Make(documents ?? new string[0]);
            server._portal = new Portal(server);
            server.CaPemPath = Path.Combine(server.OutDir, "test-ca.pem");
            File.WriteAllText(server.CaPemPath, TestCa.ToPem(server.Ca.Certificate));

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
            // The enrolment hub (in its own files) adds its services here: SignalR and its sessions.
            Enrollment.AddServices(builder.Services, server);
            server._app = builder.Build();
            server._portal.Map(server._app, ServicePath);
            // ... and maps its endpoint here: the hub at /enroll and GET /enroll/new, issuing with server.Ca.
            Enrollment.Map(server._app, server);
            server._app.StartAsync().GetAwaiter().GetResult();

            var address = server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            server.BaseUrl = address.TrimEnd('/');
            foreach (var operation in operations)
                operation.MakeLink(server.ServiceLink, server.OutDir);
            server.Operations = operations;

            Console.WriteLine($"QES portal stand-in on {server.BaseUrl}; proxy endpoint {server.ServiceLink}");
            Console.WriteLine($"  export WEBSIGNER_PORTAL_URL={server.PortalUrl}");
            Console.WriteLine($"  export WEBSIGNER_TRUSTED_CA={server.CaPemPath}");
            Console.WriteLine(Operation.Rule);
            foreach (var operation in operations)
                Console.WriteLine($"{operation.Id} (QR: {operation.QrPath}):{Environment.NewLine}  {operation.Link}");
            return server;
        }

        /// <summary>Blocks until Ctrl+C or SIGTERM.</summary>
        public void WaitForShutdown() => _app.WaitForShutdownAsync().GetAwaiter().GetResult();

        public void Dispose()
        {
            _app?.StopAsync().GetAwaiter().GetResult();
            _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _app = null;
        }
    }
}
