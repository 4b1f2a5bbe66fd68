using Remotely.Desktop.UI.ViewModels;

namespace Remotely.Desktop.UI.Services;

/// <summary>
/// Sends a picked file. The program using the library hands in the transport.
/// </summary>
public interface IFileTransferService
{
    /// <param name="progress">Called with the fraction sent, 0 to 1.</param>
    Task UploadFile(FileUpload upload, Action<double> progress, CancellationToken cancellationToken);
}
