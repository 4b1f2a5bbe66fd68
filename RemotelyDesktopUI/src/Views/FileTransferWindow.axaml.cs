/*
 * Avalonia window that, once opened, stops staying on top and moves to the bottom-right corner of
 * the primary screen's working area; its view model is whatever DataContext holds.
 */
using Avalonia.Controls;
using System;

namespace Remotely.Desktop.UI.Views;

public partial class FileTransferWindow : Window
{
    public FileTransferWindow()
    {
        InitializeComponent();
        Opened += FileTransferWindow_Opened;
    }

    public ViewModels.IFileTransferWindowViewModel ViewModel => DataContext as ViewModels.IFileTransferWindowViewModel;

    private void FileTransferWindow_Opened(object sender, EventArgs e)
    {
        Topmost = false;

        if (Screens.Primary is not null)
        {
            // FrameSize includes window decorations; when it is null, the client Width or Height
            // is used instead. For example, a right edge of 1920 and a frame width of 400 give x =
            // 1520.
            var x = Screens.Primary.WorkingArea.Right - (FrameSize?.Width ?? Width);
            var y = Screens.Primary.WorkingArea.Bottom - (FrameSize?.Height ?? Height);

            Position = new((int)x, (int)y);
        }
    }
}
