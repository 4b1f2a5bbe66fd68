/*
 * Shows a modal message window. It takes a view model from the static service provider and sets
 * the caption, the message and which buttons are visible. It then awaits the dialog on the UI
 * dispatcher and returns the view model's result.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Remotely.Desktop.Shared;
using Remotely.Desktop.UI.Services;
using Remotely.Desktop.UI.ViewModels;
using System.Threading.Tasks;

namespace Remotely.Desktop.UI.Controls.Dialogs;

public partial class MessageBox : Window
{
    public MessageBox()
    {
        InitializeComponent(true);
    }

    public static async Task<MessageBoxResult> Show(string message, string caption, MessageBoxType type)
    {
        // Show throws here if the static provider has not been set.
        Guard.IsNotNull(StaticServiceProvider.Instance);

        var dispatcher = StaticServiceProvider.Instance.GetRequiredService<IUiDispatcher>();

        // The window is built, and the view model filled, inside the dispatcher callback.
        return await dispatcher.InvokeAsync(async () =>
        {
            var viewModel = StaticServiceProvider.Instance.GetRequiredService<IMessageBoxViewModel>();
            var messageBox = new MessageBox()
            {
                DataContext = viewModel
            };

            viewModel.Caption = caption;
            viewModel.Message = message;

            // Any other type leaves every button flag unset.
            switch (type)
            {
                case MessageBoxType.OK:
                    viewModel.IsOkButtonVisible = true;
                    break;
                case MessageBoxType.YesNo:
                    viewModel.AreYesNoButtonsVisible = true;
                    break;
            }

            await dispatcher.ShowDialog(messageBox);

            // Result is read only after the dialog closes.
            return viewModel.Result;
        });
    }
}
