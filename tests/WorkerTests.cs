using CdnUploaderWorker.Entities;
using ImageMagick;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CdnUploaderWorker.Tests;

// The tests share config.json and logs.txt next to the executable, so they run one after another in this class.
public class WorkerTests : IClassFixture<S3StandIn>
{
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "config.json");
    private static readonly string LogsPath = Path.Combine(AppContext.BaseDirectory, "logs.txt");
    private readonly S3StandIn _s3;
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly string _bucketFolder = Guid.NewGuid().ToString("N") + "/";
    private readonly Config _config;

    public WorkerTests(S3StandIn s3)
    {
        _s3 = s3;
        _config = new Config
        {
            CachedItemsFilename = _bucketFolder.TrimEnd('/') + ".json",
            FolderPath = _folder,
            BucketName = "cdn",
            BucketFolder = _bucketFolder,
            ApiKey = "key",
            ApiSecret = "secret",
            ServiceUrl = s3.Url,
        };
        File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(_config));
    }

    // One cycle of the worker as the host runs it; the worker must still be running at its end.
    private static async Task<string> Cycle(string lastMessage = "İşlem tamamlandı")
    {
        // Deleting the old log lets the wait below react only to messages from this cycle.
        File.Delete(LogsPath);
        var worker = new Worker(NullLogger<Worker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        // Polls every 100 ms up to 300 times, about 30 seconds; on timeout it falls through and
        // the Contains assertion below fails.
        for (var i = 0; i < 300 && !(File.Exists(LogsPath) && File.ReadAllText(LogsPath).Contains(lastMessage)); i++)
            await Task.Delay(100);
        Assert.False(worker.ExecuteTask!.IsCompleted);
        await worker.StopAsync(CancellationToken.None);
        var logs = File.ReadAllText(LogsPath);
        Assert.Contains(lastMessage, logs);
        return logs;
    }

    private string Image(string name)
    {
        var path = Path.Combine(_config.FolderPath, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Magick.NET picks the written format from the extension, so .png and .jpg names give real
        // files of that type.
        using var image = new MagickImage(MagickColors.Red, 8, 8);
        image.Write(path);
        return path;
    }

    private List<FileData> Cache() =>
        JsonConvert.DeserializeObject<List<FileData>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, _config.CachedItemsFilename)))!;

    [Fact]
    public async Task UploadsNewAndChangedImagesOnceAsJpeg()
    {
        var png = Image("sub/a.png");
        var jpg = Image("b.jpg");
        var samePng = Image("a.png");
        File.WriteAllText(Path.Combine(_folder, "c.txt"), "not an image");

        await Cycle();
        var keys = _s3.Keys(_bucketFolder);
        // Both a.png files and b.jpg become .jpg keys under the bucket folder, keeping the
        // subfolder, and c.txt is skipped.
        Assert.Equal(new[] { _bucketFolder + "a.jpg", _bucketFolder + "b.jpg", _bucketFolder + "sub/a.jpg" }, keys.Order());
        // FF D8 opens every JPEG, so this checks that the PNG sources were converted.
        Assert.All(keys, key => Assert.Equal(new byte[] { 0xFF, 0xD8 }, _s3.Get(key)[..2]));
        Assert.Equal(new[] { samePng, jpg, png }, Cache().Select(x => x.Path).Order());

        _s3.Clear(_bucketFolder);
        // Moving only this file's write time should make the next cycle upload just sub/a.jpg.
        File.SetLastWriteTime(png, DateTime.Now.AddMinutes(1));
        await Cycle();
        Assert.Equal(new[] { _bucketFolder + "sub/a.jpg" }, _s3.Keys(_bucketFolder));

        _s3.Clear(_bucketFolder);
        // Nothing changed and the bucket is empty, so an empty listing shows the worker decides
        // from its cache, not from the bucket.
        await Cycle();
        Assert.Empty(_s3.Keys(_bucketFolder));
        var cache = Cache();
        Assert.Equal(3, cache.Count);
        // The cached Date is the file's last write time in Unix milliseconds, here the time set a
        // minute ahead above.
        Assert.Equal(new DateTimeOffset(File.GetLastWriteTime(png)).ToUnixTimeMilliseconds(), cache.Single(x => x.Path == png).Date);
    }

    [Fact]
    public async Task IncompleteSettingsUploadNothing()
    {
        File.Delete(ConfigPath);
        await Cycle("Config değerleri eksik olamaz.");
        var written = JObject.Parse(File.ReadAllText(ConfigPath));
        // With config.json missing, the worker writes one whose keys equal Config's property names
        // in reflection order.
        Assert.Equal(typeof(Config).GetProperties().Select(p => p.Name), written.Properties().Select(p => p.Name));

        Image("a.png");
        _config.ApiSecret = "";
        File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(_config));
        await Cycle("Config değerleri eksik olamaz.");
        Assert.Empty(_s3.Keys(_bucketFolder));
    }

    [Fact]
    public async Task UnreadableImageIsLoggedAndTheOthersUploaded()
    {
        // A relative name is created under the current directory and Name returns it unchanged, so
        // FolderPath is relative and the expected log paths below use that form.
        _config.FolderPath = Directory.CreateDirectory(_bucketFolder.TrimEnd('/')).Name;
        File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(_config));
        Image("good.png");
        for (var i = 0; i < 20; i++)
            File.WriteAllText(Path.Combine(_config.FolderPath, $"bad{i}.jpg"), "not an image");

        var logs = await Cycle();
        Assert.Equal(new[] { _bucketFolder + "good.jpg" }, _s3.Keys(_bucketFolder));
        for (var i = 0; i < 20; i++)
            Assert.Contains($"InsufficientImageDataInFile `{Path.Combine(_config.FolderPath, $"bad{i}.jpg")}'", logs);
        Assert.Contains("20 resim yüklenemedi", logs);
    }
}
