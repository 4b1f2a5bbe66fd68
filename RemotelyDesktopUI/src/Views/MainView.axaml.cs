/*
 * Code-behind for a user control that only loads its XAML markup.
 */
using Avalonia.Controls;

namespace Remotely.Desktop.UI.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }
}
