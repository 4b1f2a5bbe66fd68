using Avalonia.Controls;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Remotely.Desktop.UI.ViewModels;

/// <summary>
/// The icon every window of the library shows.
/// </summary>
public abstract class BrandedViewModelBase : ObservableObject
{
    private static readonly Lazy<WindowIcon?> _icon = new(() =>
    {
        try
        {
            return new WindowIcon(AssetLoader.Open(new Uri("avares://RemotelyDesktopUI/src/Assets/icon.png")));
        }
        catch (InvalidOperationException)
        {
            // No Avalonia application is running, so there are no assets to read.
            return null;
        }
    });

    public WindowIcon? WindowIcon => _icon.Value;
}
