/*
 * Backs a message box window. The caller sets the caption, the message and which buttons show,
 * shows the window, then reads Result. Each command takes the window as its parameter, records its
 * answer and closes that window.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Remotely.Desktop.Shared;
using System.Windows.Input;

namespace Remotely.Desktop.UI.ViewModels;

public interface IMessageBoxViewModel
{
    WindowIcon? Icon { get; }
    string Caption { get; set; }
    string Message { get; set; }
    bool IsOkButtonVisible { get; set; }
    bool AreYesNoButtonsVisible { get; set; }
    MessageBoxResult Result { get; }
    ICommand SetOkResult { get; }
    ICommand SetYesResult { get; }
    ICommand SetNoResult { get; }
}

/// <summary>
/// Each button records its answer and closes the window; a window closed without one leaves Cancel.
/// </summary>
public partial class MessageBoxViewModel : BrandedViewModelBase, IMessageBoxViewModel
{
    [ObservableProperty]
    private string _caption = string.Empty;

    [ObservableProperty]
    private string _message = string.Empty;

    /// <summary>
    /// This flag and AreYesNoButtonsVisible are set separately; nothing here keeps them exclusive
    /// or derives them from a MessageBoxType.
    /// </summary>
    [ObservableProperty]
    private bool _isOkButtonVisible;

    [ObservableProperty]
    private bool _areYesNoButtonsVisible;

    public MessageBoxViewModel()
    {
        SetOkResult = new RelayCommand<Window>(w => Answer(w, MessageBoxResult.OK));
        SetYesResult = new RelayCommand<Window>(w => Answer(w, MessageBoxResult.Yes));
        SetNoResult = new RelayCommand<Window>(w => Answer(w, MessageBoxResult.No));
    }

    public WindowIcon? Icon => WindowIcon;
    /// <summary>
    /// Only Answer writes this and nothing resets it, so a view model shown a second time starts
    /// with the earlier answer instead of Cancel.
    /// </summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;
    public ICommand SetOkResult { get; }
    public ICommand SetYesResult { get; }
    public ICommand SetNoResult { get; }

    /// <summary>
    /// Result is written before Close, so it is already in place when code waiting on the window's
    /// closing reads it.
    /// </summary>
    private void Answer(Window? window, MessageBoxResult result)
    {
        Result = result;
        window?.Close();
    }
}
