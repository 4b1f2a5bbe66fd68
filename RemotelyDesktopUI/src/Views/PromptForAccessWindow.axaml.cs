using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace Remotely.Desktop.UI.Views;

public partial class PromptForAccessWindow : Window
{
    public PromptForAccessWindow()
    {
        InitializeComponent();
        Loaded += Window_Loaded;
        Deactivated += Window_Deactivated;
        PropertyChanged += Window_PropertyChanged;
    }

    private void Window_Loaded(object? sender, RoutedEventArgs e)
    {
        Topmost = true;
        Activate();
    }

    private void Window_Deactivated(object? sender, EventArgs e)
    {
        // Reassert Topmost when focus moves away, but only while shown, so a hidden prompt is not
        // raised.
        if (IsVisible)
        {
            Topmost = true;
        }
    }

    private void Window_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Undo any minimize at once, so the prompt stays in view until answered. Posted, so the
        // restore runs after Avalonia has handled the minimize and the window is drawn again.
        if (e.Property == WindowStateProperty && WindowState == WindowState.Minimized)
        {
            Dispatcher.UIThread.Post(() =>
            {
                WindowState = WindowState.Normal;
                Topmost = true;
            });
        }
    }
}
