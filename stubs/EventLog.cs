// Stand-in for the Windows Event Log, compiled only where the OS is not Windows:
// an entry is written to standard error instead of the event log.
namespace System.Diagnostics;

internal static class EventLog
{
    /// <summary>
    /// Any message length is accepted; Windows throws on overlong messages.
    /// </summary>
    public static void WriteEntry(string source, string message, EventLogEntryType type)
    {
        Console.Error.WriteLine($"[EventLog {source} {type}] {message}");
    }
}
