/*
 * Holds the host typed into a prompt; OK only closes the window passed to it, leaving Host for the
 * caller to read.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Remotely.Desktop.UI.ViewModels;

public partial class HostNamePromptViewModel : BrandedViewModelBase
{
    [ObservableProperty]
    private string? _host;

    [RelayCommand]
    private void OK(Window? window) => window?.Close();
}
