/*
 * Backs the access request prompt. The window shows RequestMessage, and Accept or Deny records
 * true or false, then closes the window passed as the command parameter. PromptResult starts as
 * false, so closing the window without pressing a button counts as a denial.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;

namespace Remotely.Desktop.UI.ViewModels;

public interface IPromptForAccessWindowViewModel
{
    WindowIcon? WindowIcon { get; }
    string RequestMessage { get; set; }
    bool PromptResult { get; }
    ICommand AcceptCommand { get; }
    ICommand DenyCommand { get; }
}

public partial class PromptForAccessWindowViewModel : BrandedViewModelBase, IPromptForAccessWindowViewModel
{
    [ObservableProperty]
    private string _requestMessage = string.Empty;

    public PromptForAccessWindowViewModel()
    {
        AcceptCommand = new RelayCommand<Window>(w => Answer(w, true));
        DenyCommand = new RelayCommand<Window>(w => Answer(w, false));
    }

    public bool PromptResult { get; private set; }
    public ICommand AcceptCommand { get; }
    public ICommand DenyCommand { get; }

    private void Answer(Window? window, bool accepted)
    {
        PromptResult = accepted;
        window?.Close();
    }
}
