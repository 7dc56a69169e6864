/*
 * Builds the generic host, registers it to run as a Windows service under a fixed name, adds
 * Worker as the hosted background loop, then blocks in Run until shutdown.
 */
using CdnUploaderWorker;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "AB CDN Uploader";
        });
        
        builder.Services.AddHostedService<Worker>();

        

        var host = builder.Build();
        host.Run();
    }
}
