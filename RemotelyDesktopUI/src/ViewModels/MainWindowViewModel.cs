/*
 * Gives the main window the shared icon and a fixed title.
 */
using Avalonia.Controls;

namespace Remotely.Desktop.UI.ViewModels;

public interface IMainWindowViewModel
{
    WindowIcon? WindowIcon { get; }
    string WindowTitle { get; }
}

public class MainWindowViewModel : BrandedViewModelBase, IMainWindowViewModel
{
    public string WindowTitle => "Remotely";
}
