/*
 * Headless Avalonia tests that open the app's windows without a display, drive them through their
 * buttons' commands and typed text, and then check the windows and their view models. A test
 * application with the Fluent theme is registered for the whole assembly, so every test runs on
 * the headless platform. Tests whose windows resolve dependencies from StaticServiceProvider call
 * UseServices first, which installs a recording dispatcher and an upload service that never
 * finishes on its own. Dispatcher.UIThread.RunJobs runs queued UI work so that windows have opened
 * before the assertions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Remotely.Desktop.Shared;
using Remotely.Desktop.UI.Services;
using Remotely.Desktop.UI.ViewModels;
using Remotely.Desktop.UI.Views;
using Xunit;
using MessageBox = Remotely.Desktop.UI.Controls.Dialogs.MessageBox;

[assembly: AvaloniaTestApplication(typeof(DesktopUI.Tests.TestApp))]

namespace DesktopUI.Tests;

public class TestApp : Application
{
    /// <summary>
    /// Without a theme, controls get no templates, so the visual-tree searches below would find
    /// none of their template-built parts.
    /// </summary>
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class WindowTests
{
    /// <summary>
    /// Inherits UiDispatcher's behaviour but re-implements IUiDispatcher.Shutdown so that it only
    /// counts calls, letting a test see how many shutdowns were requested.
    /// </summary>
    private sealed class RecordingDispatcher : UiDispatcher, IUiDispatcher
    {
        public int Shutdowns;
        void IUiDispatcher.Shutdown() => Shutdowns++;
    }

    /// <summary>Holds each upload until the test lets it go; reports half-way at once.</summary>
    private sealed class HeldTransfer : IFileTransferService
    {
        /// <summary>
        /// Reports 0.5 at once and then waits until the token is cancelled, so an upload ends only
        /// through cancellation, which surfaces as a cancellation exception from the delay.
        /// </summary>
        public async Task UploadFile(FileUpload upload, Action<double> progress, CancellationToken cancellationToken)
        {
            progress(0.5);
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }
    }

    /// <summary>
    /// Replaces the global provider with a new container on each call, so no instance carries over
    /// between tests. The message box view model is transient, so each box gets its own. The
    /// dispatcher is returned so the caller can read its count.
    /// </summary>
    private static RecordingDispatcher UseServices()
    {
        var dispatcher = new RecordingDispatcher();
        var services = new ServiceCollection();
        services.AddSingleton<IUiDispatcher>(dispatcher);
        services.AddSingleton<IFileTransferService, HeldTransfer>();
        services.AddSingleton<IMainWindowViewModel, MainWindowViewModel>();
        services.AddTransient<IMessageBoxViewModel, MessageBoxViewModel>();
        StaticServiceProvider.Instance = services.BuildServiceProvider();
        return dispatcher;
    }

    /// <summary>
    /// IsEffectivelyVisible drops buttons that are hidden for the chosen message-box type or that
    /// sit under a hidden parent.
    /// </summary>
    private static List<Button> VisibleButtons(Window window) =>
        window.GetVisualDescendants().OfType<Button>().Where(b => b.IsEffectivelyVisible).ToList();

    /// <summary>
    /// Single throws unless exactly one button's content equals the given text.
    /// </summary>
    private static Button ButtonWith(Window window, string content) =>
        window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, content));


    [AvaloniaFact]
    public async Task YesNoMessageBoxShowsYesAndNoOnlyAndAnswersTheButtonPressed()
    {
        UseServices();
        MessageBox? box = null;
        // The handler is registered before Show so that the opened box is captured. The task from
        // Show completes only when the box answers.
        Window.WindowOpenedEvent.AddClassHandler<MessageBox>((w, _) => box = w);

        var answer = MessageBox.Show("Continuar?", "Título", MessageBoxType.YesNo);
        Dispatcher.UIThread.RunJobs();

        Assert.NotNull(box);
        Assert.Equal("Título", box!.Title);
        Assert.Equal(new[] { "Yes", "No" }, VisibleButtons(box).Select(b => b.Content));
        // Runs the No button's command as a click would, passing the box itself; the awaited
        // answer must then be No.
        ButtonWith(box, "No").Command!.Execute(box);
        Assert.Equal(MessageBoxResult.No, await answer);
    }

    [AvaloniaFact]
    public async Task MessageBoxClosedWithoutAButtonAnswersCancel()
    {
        UseServices();
        MessageBox? box = null;
        Window.WindowOpenedEvent.AddClassHandler<MessageBox>((w, _) => box = w);

        var answer = MessageBox.Show("Aviso", "Título", MessageBoxType.OK);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(new[] { "OK" }, VisibleButtons(box!).Select(b => b.Content));
        // Closing through the window rather than a button must yield Cancel.
        box!.Close();
        Assert.Equal(MessageBoxResult.Cancel, await answer);
    }

    [AvaloniaFact]
    public void HostNamePromptKeepsTheUrlTypedBeforeOk()
    {
        var viewModel = new HostNamePromptViewModel();
        var window = new HostNamePrompt { DataContext = viewModel };
        window.Show();

        window.FindControl<TextBox>("HostTextBox")!.Focus();
        // Text input goes to the focused control, hence the Focus call first.
        window.KeyTextInput("https://localhost:5443");
        var ok = ButtonWith(window, "OK");
        // IsDefault means Enter would also trigger OK.
        Assert.True(ok.IsDefault);
        ok.Command!.Execute(ok.CommandParameter);

        Assert.Equal("https://localhost:5443", viewModel.Host);
        // The window is no longer visible, which shows that OK closed it.
        Assert.False(window.IsVisible);
    }

    /// <summary>
    /// Runs once per row, pairing each button label with the PromptResult it should set.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("Sim", true)]
    [InlineData("Não", false)]
    public void PromptForAccessAnswersWithTheButtonPressed(string button, bool accepted)
    {
        var viewModel = new PromptForAccessWindowViewModel { RequestMessage = "Técnico quer acessar." };
        var window = new PromptForAccessWindow { DataContext = viewModel };
        window.Show();

        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Técnico quer acessar.");
        var pressed = ButtonWith(window, button);
        pressed.Command!.Execute(pressed.CommandParameter);

        Assert.Equal(accepted, viewModel.PromptResult);
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task FileTransferShowsEachFileWithProgressAndCancelRemovesIt()
    {
        var viewModel = new FileTransferWindowViewModel(new HeldTransfer()) { MachineName = "PC-01" };
        var window = new FileTransferWindow { DataContext = viewModel };
        window.Show();

        // Both uploads start. HeldTransfer sets each bar to 0.5, and neither upload finishes.
        var uploads = viewModel.UploadFiles(new[] { "/tmp/a.txt", "/tmp/b.txt" });
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "PC-01");
        var bars = window.GetVisualDescendants().OfType<ProgressBar>().ToList();
        Assert.Equal(2, bars.Count);
        Assert.All(bars, bar => Assert.Equal(0.5, bar.Value));

        // First picks the cancel button of the first row, a.txt, so only b.txt should remain.
        var cancel = window.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "x"));
        cancel.Command!.Execute(cancel.CommandParameter);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(new[] { "b.txt" }, viewModel.FileTransferQueue.Select(f => f.FileName));
        // Cancelling the remaining upload lets the combined task complete; without it, the await
        // would never return.
        viewModel.CancelFileTransferCommand.Execute(viewModel.FileTransferQueue[0]);
        await uploads;
        Assert.Empty(viewModel.FileTransferQueue);
    }

    [AvaloniaFact]
    public void MainWindowTakesItsTitleFromTheViewModelAndClosingShutsTheDispatcherDown()
    {
        var dispatcher = UseServices();
        var window = new MainWindow();
        window.Show();

        Assert.Equal("Remotely", window.Title);
        Assert.NotNull(window.GetVisualDescendants().OfType<MainView>().SingleOrDefault());
        window.Close();

        // Closing the main window must request exactly one dispatcher shutdown.
        Assert.Equal(1, dispatcher.Shutdowns);
    }
}
