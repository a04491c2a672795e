/*
 * Downloads a remote file to a given local path.
 */
namespace Talritra.DeviceManager.Core.Services;

public interface IFirmwareDownloader
{
    Task DownloadFile(Uri url, string localFilePath);
}
