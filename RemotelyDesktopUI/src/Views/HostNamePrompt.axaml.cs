/*
 * Avalonia window whose code-behind only loads its markup and exposes the DataContext as a typed
 * view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Remotely.Desktop.UI.ViewModels;

namespace Remotely.Desktop.UI.Views;

public partial class HostNamePrompt : Window
{
    public HostNamePrompt()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is unset or holds another type.
    /// </summary>
    public HostNamePromptViewModel? ViewModel => DataContext as HostNamePromptViewModel;
}
