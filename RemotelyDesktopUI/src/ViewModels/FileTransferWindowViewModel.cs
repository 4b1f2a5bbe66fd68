/*
 * Backs the file transfer window. File paths, whether picked in the window or handed in, become
 * FileUpload entries in an observable queue the view binds to. Each entry is sent through the
 * injected IFileTransferService, and its progress is posted to the UI thread. All files are sent
 * at once rather than one after another. An entry leaves the queue when its upload ends in any
 * way, or at once when the user cancels it.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Remotely.Desktop.UI.Services;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Remotely.Desktop.UI.ViewModels;

/// <summary>A picked file on its way; PercentComplete runs from 0 to 1.</summary>
public partial class FileUpload : ObservableObject
{
    [ObservableProperty]
    private double _percentComplete;

    public string FileName { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
    /// <summary>
    /// One source per upload, so cancelling one file leaves the others running.
    /// </summary>
    public CancellationTokenSource CancellationTokenSource { get; } = new();
}

public interface IFileTransferWindowViewModel
{
    WindowIcon? IconEntry { get; }
    string MachineName { get; set; }
    ObservableCollection<FileUpload> FileTransferQueue { get; }
    ICommand CancelFileTransferCommand { get; }
    ICommand TriggerUserSelectFileRequestCommand { get; }
    Task UploadFiles(IEnumerable<string> filePaths);
}

public partial class FileTransferWindowViewModel : BrandedViewModelBase, IFileTransferWindowViewModel
{
    private readonly IFileTransferService _fileTransferService;

    [ObservableProperty]
    private string _machineName = string.Empty;

    public FileTransferWindowViewModel(IFileTransferService fileTransferService)
    {
        _fileTransferService = fileTransferService;
        CancelFileTransferCommand = new RelayCommand<FileUpload>(CancelFileTransfer);
        // The command takes the view's Window as its parameter, because the file picker is reached
        // through that window's StorageProvider; a null parameter does nothing.
        TriggerUserSelectFileRequestCommand = new AsyncRelayCommand<Window>(SelectFiles);
    }

    public WindowIcon? IconEntry => WindowIcon;
    public ObservableCollection<FileUpload> FileTransferQueue { get; } = new();
    public ICommand CancelFileTransferCommand { get; }
    public ICommand TriggerUserSelectFileRequestCommand { get; }

    /// <summary>Queues each file and sends them all at once, each with its own progress.</summary>
    public Task UploadFiles(IEnumerable<string> filePaths) =>
        Task.WhenAll(filePaths.Select(path => UploadFile(new FileUpload
        {
            FileName = Path.GetFileName(path),
            FilePath = path
        })));

    /// <summary>
    /// Removal sits in finally, so the entry leaves the queue whether the upload finished, was
    /// cancelled or threw. Cancellation is swallowed here, but any other exception still faults the
    /// UploadFiles task after the entry is removed.
    /// </summary>
    private async Task UploadFile(FileUpload upload)
    {
        FileTransferQueue.Add(upload);
        try
        {
            // Progress callbacks may arrive off the UI thread, so each value is posted to the
            // dispatcher before it touches the bound PercentComplete.
            await _fileTransferService.UploadFile(
                upload,
                percent => Dispatcher.UIThread.Post(() => upload.PercentComplete = percent),
                upload.CancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // After CancelFileTransfer has already removed the entry, this Remove finds nothing
            // and returns false, which is harmless.
            FileTransferQueue.Remove(upload);
        }
    }

    private void CancelFileTransfer(FileUpload? upload)
    {
        if (upload is null)
        {
            return;
        }
        upload.CancellationTokenSource.Cancel();
        // The entry is removed at once instead of waiting for the service to notice the token; the
        // later Remove in UploadFile then does nothing.
        FileTransferQueue.Remove(upload);
    }

    private async Task SelectFiles(Window? window)
    {
        if (window is null)
        {
            return;
        }
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Upload files",
            AllowMultiple = true
        });
        // Picked files with no local path (TryGetLocalPath gives null) are dropped. A cancelled or
        // empty pick gives an empty list, and UploadFiles then completes at once.
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        await UploadFiles(paths);
    }
}
