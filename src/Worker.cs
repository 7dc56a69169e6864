/*
 * Repeatedly, with a minute's pause between passes, rereads config.json, scans the configured
 * folder tree for image files, and re-encodes each new or changed one as JPEG before uploading it
 * to an S3-compatible bucket. Changes are found by comparing last-write times with a JSON cache
 * beside the executable. Parallel uploads share that list and rewrite it under a lock after each
 * success. Config and cache reads fall back to empty objects on error, and Log writes to the host
 * logger, logs.txt and the event log.
 */
using Amazon.S3;
using Amazon.S3.Model;
using CdnUploaderWorker.Entities;
using ImageMagick;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net;

namespace CdnUploaderWorker;

public sealed class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    /// <summary>
    /// Serializes appends to logs.txt, since the parallel upload callbacks can call Log
    /// concurrently.
    /// </summary>
    private readonly object _logLock = new();

    public Worker(ILogger<Worker> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Each iteration is one sync pass; the finally block waits 60 seconds before the next, and
    /// cancellation during that wait throws out of the loop, ending the method.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                Log(LogLevel.Information, "Ayarlar Alınıyor...");

                // Reread each cycle, so edits to config.json take effect on the next pass without
                // a restart.
                var config = GetConfig();

                if (
                    string.IsNullOrWhiteSpace(config.CachedItemsFilename) ||
                    string.IsNullOrWhiteSpace(config.FolderPath) ||
                    string.IsNullOrWhiteSpace(config.BucketName) ||
                    string.IsNullOrWhiteSpace(config.ApiKey) ||
                    string.IsNullOrWhiteSpace(config.ApiSecret) ||
                    string.IsNullOrWhiteSpace(config.ServiceUrl)
                )
                {
                    // The continue still runs the finally block, so incomplete config is retried
                    // roughly every 65 seconds.
                    await Task.Delay(5000);
                    Log(LogLevel.Error, "Config değerleri eksik olamaz.");
                    continue;
                }


                // Rebuilt every cycle from the fresh credentials; path-style addressing puts the
                // bucket in the URL path.
                var clientConfig = new AmazonS3Config
                {
                    UseHttp = true,
                    ServiceURL = config.ServiceUrl,
                    ForcePathStyle = true,
                    AuthenticationRegion = "s3-fr1"
                };

                var s3Client = new AmazonS3Client(config.ApiKey, config.ApiSecret, clientConfig);

                Log(LogLevel.Information, "Dosyalar kontrol ediliyor...");
                var itemsInCache = GetItemsInCache(config);

                // Matched after lower-casing, so 'PHOTO.JPG' qualifies; other files are ignored.
                var supportedExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".tiff", ".tif", ".bmp", ".ico", ".svg" };

                var itemsInDirectory = Directory
                    .GetFiles(config.FolderPath, "*", SearchOption.AllDirectories)
                    .Where(x => supportedExtensions.Contains(Path.GetExtension(x).ToLower()))
                    .ToList();

                var willAddItems = new List<FileData>();

                for (int i = 0; i < itemsInDirectory.Count; i++)
                {
                    var itemInDirectory = itemsInDirectory[i];
                    // Unix milliseconds match the unit stored in the cache, so the times compare
                    // directly.
                    var dateUnixMilliseconds = new DateTimeOffset(File.GetLastWriteTime(itemInDirectory)).ToUnixTimeMilliseconds();

                    // Matched by exact full path; a file is queued when unseen or written after
                    // its cached time, e.g. cached 1000 and now 1500. Moving FolderPath makes
                    // every file look new.
                    var itemInCache = itemsInCache.FirstOrDefault(x => x.Path == itemInDirectory);

                    if (itemInCache is null || dateUnixMilliseconds > itemInCache.Date)
                    {
                        willAddItems.Add(new FileData
                        {
                            Date = dateUnixMilliseconds,
                            Path = itemInDirectory,
                        });
                    }
                }

                var uploadItemsCount = 0;

                // Runs with the default degree of parallelism; each callback catches its own
                // errors so one bad image doesn't stop the rest.
                await Parallel.ForEachAsync(willAddItems, async (willAddItem, cancellationToken) =>
                {
                    try
                    {
                        // Every supported input, SVG and ICO included, is decoded and re-encoded
                        // as JPEG in memory.
                        using var image = new MagickImage(willAddItem.Path);
                        image.Format = MagickFormat.Jpg;
                        using var stream = new MemoryStream();
                        image.Write(stream);
                        // Rewinds so the upload reads the JPEG from its start.
                        stream.Position = 0;

                        // Key is the path relative to FolderPath with a .jpg extension and forward
                        // slashes: C:\img\a\b.png under C:\img becomes 'a/b.jpg'. BucketFolder is
                        // prepended as-is, so a folder prefix needs its own trailing slash.
                        var jpgPath = Path.ChangeExtension(Path.GetRelativePath(config.FolderPath, willAddItem.Path), ".jpg").Replace(Path.DirectorySeparatorChar, '/');

                        var uploadResult = await s3Client.PutObjectAsync(new PutObjectRequest
                        {
                            BucketName = config.BucketName,
                            Key = config.BucketFolder + jpgPath,
                            InputStream = stream,
                        });
                        // Only HTTP 200 counts; any other status leaves the cache untouched, so
                        // the file is retried next cycle.
                        if (uploadResult.HttpStatusCode == HttpStatusCode.OK)
                        {
                            // Guards the shared list and counter; the whole cache file is
                            // rewritten after each success so finished uploads aren't redone if
                            // the pass stops midway.
                            lock (itemsInCache)
                            {
                                uploadItemsCount++;
                                itemsInCache.RemoveAll(x => x.Path == willAddItem.Path);
                                itemsInCache.Add(willAddItem);
                                SaveItemsInCache(itemsInCache, config);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        Log(LogLevel.Error, ex: e);
                    }
                });

                // Failures are queued minus uploaded, e.g. 10 queued and 7 uploaded warns of 3.
                if (willAddItems.Count - uploadItemsCount > 0)
                {
                    Log(LogLevel.Warning, $"{willAddItems.Count - uploadItemsCount} resim yüklenemedi");
                }

                Log(LogLevel.Information, "İşlem tamamlandı");
            }
            catch (Exception e)
            {
                // Errors outside the uploads, such as an unreadable FolderPath, abandon this pass
                // until the next cycle.
                Log(LogLevel.Error, ex: e);
            }
            finally
            {
                await Task.Delay(60000, stoppingToken);
            }
        }
    }

    /// <summary>
    /// A missing or unparsable cache file yields an empty list, so every image in the folder is
    /// uploaded again.
    /// </summary>
    private List<FileData> GetItemsInCache(Config config)
    {
        try
        {
            string exeDirectory = AppContext.BaseDirectory;

            string filePath = Path.Combine(exeDirectory, config.CachedItemsFilename);

            if (File.Exists(filePath))
            {
                var items = File.ReadAllText(filePath);
                return JsonConvert.DeserializeObject<List<FileData>>(items);
            }

            return new List<FileData>();
        }
        catch (Exception e)
        {
            return new List<FileData>();
        }
    }

    /// <summary>
    /// Rewrites the full list each time; errors are ignored, and the next successful save writes
    /// everything again.
    /// </summary>
    private void SaveItemsInCache(List<FileData> items, Config config)
    {
        try
        {
            string exeDirectory = AppContext.BaseDirectory;

            string filePath = Path.Combine(exeDirectory, config.CachedItemsFilename);

            var itemsString = JsonConvert.SerializeObject(items);

            File.WriteAllText(filePath, itemsString);
        }
        catch (Exception e)
        {
        }
    }

    /// <summary>
    /// When config.json is absent, writes an indented template with every property null and returns
    /// an empty Config, which fails validation until filled in.
    /// </summary>
    private Config GetConfig()
    {
        try
        {
            string exeDirectory = AppContext.BaseDirectory;

            string filePath = Path.Combine(exeDirectory, "config.json");

            Console.WriteLine("Ayar dosyası: " + filePath);

            if (File.Exists(filePath))
            {
                var configString = File.ReadAllText(filePath);
                return JsonConvert.DeserializeObject<Config>(configString);
            }

            Console.WriteLine("Ayarlar Bulunamadı Yeni Ayar Dosyası Oluşturuluyor...");

            File.WriteAllText(filePath, JsonConvert.SerializeObject(new Config(), Formatting.Indented));
            return new Config();
        }
        catch (Exception e)
        {
            return new Config();
        }
    }

    private void Log(LogLevel logLevel, string? message = null, Exception? ex = null)
    {
        _logger.Log(logLevel, message);
        if (ex != null) _logger.Log(logLevel, ex, "Exception occurred.");

        System.Diagnostics.EventLogEntryType eventLogEntryType;

        // Error and Critical map to Error, Warning to Warning, everything else to Information; the
        // result is only used for exception entries.
        switch (logLevel)
        {
            case LogLevel.Error:
                eventLogEntryType = System.Diagnostics.EventLogEntryType.Error;
                break;
            case LogLevel.Warning:
                eventLogEntryType = System.Diagnostics.EventLogEntryType.Warning;
                break;
            case LogLevel.Information:
                eventLogEntryType = System.Diagnostics.EventLogEntryType.Information;
                break;
            case LogLevel.Critical:
                eventLogEntryType = System.Diagnostics.EventLogEntryType.Error;
                break;
            case LogLevel.Debug:
                eventLogEntryType = System.Diagnostics.EventLogEntryType.Information;
                break;
            case LogLevel.Trace:
                eventLogEntryType = System.Diagnostics.EventLogEntryType.Information;
                break;
            case LogLevel.None:
                eventLogEntryType = System.Diagnostics.EventLogEntryType.Information;
                break;
            default:
                eventLogEntryType = System.Diagnostics.EventLogEntryType.Information;
                break;
        }

        var txtPath = Path.Combine(AppContext.BaseDirectory, "logs.txt");
        // The file is opened for append and closed inside the lock, so concurrent calls don't
        // collide.
        lock (_logLock)
        using (StreamWriter sw = new StreamWriter(txtPath, true))
        {
            string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] {message}";
            if (ex != null)
            {
                // Ignoring reference loops keeps cyclic exception graphs from aborting the
                // serialization.
                logMessage += $"\nException: {JsonConvert.SerializeObject(ex, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}";
            }
            sw.WriteLine(logMessage);
        }

        if (ex is not null)
        {
            System.Diagnostics.EventLog.WriteEntry(
                "Application",
                "Exception: " + ex.Message + "\nStack Trace: " + ex.StackTrace,
                eventLogEntryType);
        }
    }
}
