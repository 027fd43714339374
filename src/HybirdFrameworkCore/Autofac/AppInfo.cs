using Autofac;

namespace HybirdFrameworkCore.Autofac;

/// <summary>
/// Application-wide state shared with the driver.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// The application's Autofac container, set by the caller; TcpServer and TcpClient resolve their
    /// handlers from it.
    /// </summary>
    public static IContainer Container { get; set; } = null!;
}
