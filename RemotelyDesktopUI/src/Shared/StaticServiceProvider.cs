namespace Remotely.Desktop.Shared;

/// <summary>
/// The service provider the windows resolve their view models and services from. The program
/// using the library sets it once at start.
/// </summary>
public static class StaticServiceProvider
{
    public static IServiceProvider? Instance { get; set; }
}
