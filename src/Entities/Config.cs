/*
 * Settings read from config.json; all but BucketFolder must be non-blank, and BucketFolder
 * prefixes every uploaded object key.
 */
namespace CdnUploaderWorker.Entities;

public class Config
{
    public string CachedItemsFilename { get; set; }
    public string FolderPath { get; set; }
    public string BucketName { get; set; }
    public string BucketFolder { get; set; }
    public string ApiKey { get; set; }
    public string ApiSecret { get; set; }
    public string ServiceUrl { get; set; }
}
