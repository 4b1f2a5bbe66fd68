/*
 * Registers the example's services in a container, stores it in StaticServiceProvider.Instance and
 * then starts an Avalonia desktop app whose MainWindow, once opened, shows one dialog chosen by
 * the first command-line argument. Each dialog gets its view model from that shared provider and
 * its answer is printed to the console when the dialog closes. The "files" case instead opens a
 * non-modal transfer window, and CopyFileTransferService then does the uploads: it copies each
 * picked file into a temp folder, reports the fraction sent and deletes the partial copy on
 * cancellation.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.DependencyInjection;
using Remotely.Desktop.Shared;
using Remotely.Desktop.UI.Controls.Dialogs;
using Remotely.Desktop.UI.Services;
using Remotely.Desktop.UI.ViewModels;
using Remotely.Desktop.UI.Views;

// The library's caller: registers its services, shows MainWindow and opens the dialog that the
// argument names (message, host, prompt, files), printing the answer.
var services = new ServiceCollection();
services.AddSingleton<IUiDispatcher, UiDispatcher>();
services.AddSingleton<IFileTransferService, CopyFileTransferService>();
services.AddSingleton<IMainWindowViewModel, MainWindowViewModel>();
// The view models are transient, so each GetRequiredService call in OpenDialog builds a fresh one
// and no answer carries over between dialogs.
services.AddTransient<IMessageBoxViewModel, MessageBoxViewModel>();
services.AddTransient<IPromptForAccessWindowViewModel, PromptForAccessWindowViewModel>();
services.AddTransient<IFileTransferWindowViewModel, FileTransferWindowViewModel>();
services.AddTransient<HostNamePromptViewModel>();
// Must be set before the app starts, because the windows resolve their view models from this
// provider and OpenDialog dereferences it with "!".
StaticServiceProvider.Instance = services.BuildServiceProvider();

// StartWithClassicDesktopLifetime runs the UI loop and returns only when the app shuts down, so no
// code after it runs while windows are open.
AppBuilder.Configure<ExampleApp>()
    .UsePlatformDetect()
    .WithInterFont()
    .StartWithClassicDesktopLifetime(args);

internal class ExampleApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no MainWindow is created and no dialog is opened.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
            // Args holds the array passed to StartWithClassicDesktopLifetime; with no arguments
            // this is null and OpenDialog matches no case, leaving only MainWindow on screen.
            var argument = desktop.Args?.FirstOrDefault();
            // Waiting for Opened means the dialog appears only after the main window is shown.
            desktop.MainWindow.Opened += async (_, _) => await OpenDialog(argument);
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static async Task OpenDialog(string? argument)
    {
        var provider = StaticServiceProvider.Instance!;
        var dispatcher = provider.GetRequiredService<IUiDispatcher>();
        switch (argument)
        {
            case "message":
                var result = await MessageBox.Show("Deseja continuar?", "Remotely", MessageBoxType.YesNo);
                Console.WriteLine($"message: {result}");
                break;
            case "host":
                var hostViewModel = provider.GetRequiredService<HostNamePromptViewModel>();
                // The same view model instance is the DataContext, so once ShowDialog completes,
                // whatever the dialog stored in it can be read back.
                await dispatcher.ShowDialog(new HostNamePrompt { DataContext = hostViewModel });
                Console.WriteLine($"host: {hostViewModel.Host}");
                break;
            case "prompt":
                var promptViewModel = provider.GetRequiredService<IPromptForAccessWindowViewModel>();
                // Set before the window is created and shown, so the text is already on the view
                // model when the window gets it as its DataContext.
                promptViewModel.RequestMessage = "Suporte (técnico) quer acessar este computador.";
                await dispatcher.ShowDialog(new PromptForAccessWindow { DataContext = promptViewModel });
                Console.WriteLine($"prompt: {(promptViewModel.PromptResult ? "accept" : "deny")}");
                break;
            case "files":
                var filesViewModel = provider.GetRequiredService<IFileTransferWindowViewModel>();
                filesViewModel.MachineName = Environment.MachineName;
                // Show is not awaited, so OpenDialog returns at once; the results are printed by
                // CopyFileTransferService as each upload ends.
                new FileTransferWindow { DataContext = filesViewModel }.Show();
                break;
        }
    }
}

/// <summary>
/// The example's file transport: copies each file into the uploads folder in small pieces,
/// reporting progress as it goes.
/// </summary>
internal class CopyFileTransferService : IFileTransferService
{
    private static readonly string UploadsDir = Path.Combine(Path.GetTempPath(), "RemotelyUploads");

    public async Task UploadFile(FileUpload upload, Action<double> progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(UploadsDir);
        // Only the file name is kept, so a second upload with the same name truncates and
        // overwrites the earlier copy through File.Create.
        var target = Path.Combine(UploadsDir, upload.FileName);
        try
        {
            await using var source = File.OpenRead(upload.FilePath);
            await using var destination = File.Create(target);
            // With 64 KiB reads a 200 KiB file takes four passes, reporting 0.32, 0.64, 0.96 and
            // 1.0, with a 100 ms pause after each.
            var buffer = new byte[64 * 1024];
            int read;
            // ReadAsync returns 0 at end of file; an empty file ends the loop at once, so progress
            // is never called for it.
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                progress(source.Length == 0 ? 1 : (double)source.Position / source.Length);
                // Paced like a network transfer so the progress can be followed.
                await Task.Delay(100, cancellationToken);
            }
            Console.WriteLine($"files: {upload.FileName} sent to {target}");
        }
        catch (OperationCanceledException)
        {
            // The using declarations are scoped to the try block, so both streams are already
            // disposed here and the partial copy can be deleted.
            File.Delete(target);
            Console.WriteLine($"files: {upload.FileName} cancelled");
            // Rethrown so the caller sees the upload as cancelled rather than completed.
            throw;
        }
    }
}
