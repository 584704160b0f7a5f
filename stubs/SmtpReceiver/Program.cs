// Stand-in for the SMTP server the scheduler service mails its reports through: no mail server can be
// had here. It accepts mail on 127.0.0.1 (port from the first argument, 2525 by default) through the
// SmtpServer package and writes each message, as received, to a .eml file in the folder named by the
// second argument (mail by default), so that an emailed report can be read back.
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpReceiver
{
    internal class FolderMessageStore : MessageStore
    {
        private readonly string folder;

        public FolderMessageStore(string folder)
        {
            this.folder = folder;
        }

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var name = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".eml");
            using (var stream = File.Create(name))
            {
                foreach (var segment in buffer)
                {
                    await stream.WriteAsync(segment, cancellationToken);
                }
            }
            Console.WriteLine("Received " + name);
            return SmtpResponse.Ok;
        }
    }

    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 2525;
            string folder = Path.GetFullPath(args.Length > 1 ? args[1] : "mail");
            Directory.CreateDirectory(folder);

            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, port)))
                .Build();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new FolderMessageStore(folder));

            Console.WriteLine("SMTP receiver on 127.0.0.1:" + port + ", writing to " + folder);
            await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
        }
    }
}
