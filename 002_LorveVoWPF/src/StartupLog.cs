using System.IO;
using LorveVo.Services;

namespace LorveVo.WPF;

/// <summary>
/// Startup and navigation trace, kept beside the production logs. Write failures are swallowed so
/// logging never stops the program.
/// </summary>
public static class StartupLog
{
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(ProductionSupportService.LogsDirectory, "startup.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(ProductionSupportService.LogsDirectory);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
