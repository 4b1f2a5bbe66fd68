// Stand-in for CommunityToolkit.WinUI.Notifications (Windows toasts): Show writes
// "toast: text | text" to standard output.
namespace CommunityToolkit.WinUI.Notifications;

public enum ToastGenericAppLogoCrop
{
    Default,
    None,
    Circle
}

public class ToastContentBuilder
{
    private readonly List<string> _texts = new();

    public ToastContentBuilder AddText(string text)
    {
        _texts.Add(text);
        return this;
    }

    public ToastContentBuilder AddAppLogoOverride(Uri uri, ToastGenericAppLogoCrop? hintCrop = null) => this;

    public void Show() => Console.WriteLine("toast: " + string.Join(" | ", _texts));
}
