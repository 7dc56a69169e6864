/*
 * Cache entry: a file's full path and last-write Unix milliseconds.
 */
namespace CdnUploaderWorker.Entities;

public class FileData
{
    public string Path { get; set; }
    public long Date { get; set; } 
}
