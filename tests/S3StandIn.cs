/*
 * Runs a local S3-compatible server as a child process and reaches it over plain HTTP. The
 * constructor starts it on a free port and waits until the bucket can be created; Keys, Get and
 * Clear then work on that bucket, and Dispose kills the process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace CdnUploaderWorker.Tests;

// Starts the S3 stand-in (npm package fauxqs) on a free loopback port with the bucket "cdn".
public sealed class S3StandIn : IDisposable
{
    public readonly string Url;
    private readonly Process _process;
    private readonly HttpClient _http = new();

    public S3StandIn()
    {
        // Port 0 lets the OS pick a free port; stopping the listener at once frees that port for
        // the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";

        var start = new ProcessStartInfo("npx", "--yes fauxqs@1.9.2");
        start.Environment["FAUXQS_PORT"] = port.ToString();
        start.Environment["FAUXQS_LOGGER"] = "false";
        _process = Process.Start(start)!;
        for (var waited = 0; ; waited++)
        {
            try
            {
                // Connection failures surface from Result as AggregateException and are retried
                // every 500 ms, for about five minutes or until the process exits.
                _http.PutAsync(Url + "/cdn", null).Result.EnsureSuccessStatusCode();
                return;
            }
            catch (AggregateException) when (waited < 600 && !_process.HasExited)
            {
                Thread.Sleep(500);
            }
        }
    }

    public List<string> Keys(string prefix) =>
        Regex.Matches(_http.GetStringAsync($"{Url}/cdn?prefix={prefix}").Result, "<Key>(.*?)</Key>")
            .Select(m => m.Groups[1].Value).ToList();

    public byte[] Get(string key) => _http.GetByteArrayAsync($"{Url}/cdn/{key}").Result;

    public void Clear(string prefix) => Keys(prefix).ForEach(key => _http.DeleteAsync($"{Url}/cdn/{key}").Result.EnsureSuccessStatusCode());

    public void Dispose() => _process.Kill(true);
}
