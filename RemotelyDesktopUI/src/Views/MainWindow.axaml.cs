/*
 * Main window that takes its view model from the static service provider at run time and shuts
 * down the UI dispatcher when it closes.
 */
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using Remotely.Desktop.Shared;
using Remotely.Desktop.UI.ViewModels;
using System;
using Avalonia.Markup.Xaml;
using Remotely.Desktop.UI.Services;

namespace Remotely.Desktop.UI.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        if (!Avalonia.Controls.Design.IsDesignMode)
        {
            // DataContext stays null if the provider is unset or no view model is registered.
            DataContext = StaticServiceProvider.Instance?.GetService<IMainWindowViewModel>();
        }

        InitializeComponent();

        Closed += MainWindow_Closed;
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        StaticServiceProvider.Instance?.GetService<IUiDispatcher>()?.Shutdown();
    }
}
