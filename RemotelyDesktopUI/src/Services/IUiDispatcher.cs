/*
 * Runs work on Avalonia's UI thread, shows windows as dialogs and ends the application.
 * UiDispatcher looks up the classic desktop lifetime from the running Application on each call.
 * When that lifetime is missing, a dialog opens as a plain window whose Closed event completes the
 * returned task, and Shutdown stops the dispatcher loop instead.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Remotely.Desktop.UI.Services;

public interface IUiDispatcher
{
    Task<T> InvokeAsync<T>(Func<Task<T>> func);

    Task ShowDialog(Window window);

    void Shutdown();
}

/// <summary>
/// Runs work on Avalonia's UI thread. Dialogs are modal to the main window when there is one.
/// </summary>
public class UiDispatcher : IUiDispatcher
{
    private static IClassicDesktopStyleApplicationLifetime? Desktop =>
        Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    public Task<T> InvokeAsync<T>(Func<Task<T>> func) => Dispatcher.UIThread.InvokeAsync(func);

    public Task ShowDialog(Window window)
    {
        var owner = Desktop?.MainWindow;
        // A window can't own itself, and a hidden main window is passed over too; either case
        // falls through to the unowned path below.
        if (owner is not null && owner != window && owner.IsVisible)
        {
            return window.ShowDialog(owner);
        }

        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        return closed.Task;
    }

    public void Shutdown()
    {
        if (Desktop is { } desktop)
        {
            desktop.Shutdown();
        }
        else
        {
            Dispatcher.UIThread.InvokeShutdown();
        }
    }
}
