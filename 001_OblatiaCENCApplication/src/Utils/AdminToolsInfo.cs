using System.Text;

namespace Oblatia.CENC.Application.Utils;

/// <summary>
/// What the daemon tells AMR software about itself.
/// </summary>
public class AdminToolsInfo
{
    public static AdminToolsInfo Instance { get; } = new();

    /// <summary>
    /// The daemon's name and version, ASCII, NUL-terminated.
    /// </summary>
    public byte[] GetInfoStringForAdminTools() =>
        Encoding.ASCII.GetBytes($"CENC daemon {typeof(AdminToolsInfo).Assembly.GetName().Version}\0");
}
