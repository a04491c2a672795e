/*
 * Shape serialized to JSON as the file deployment manifest: the serial port and its file list.
 */
namespace Talritra.DeviceManager.Core.Model;

internal class FileDeploymentConfiguration
{
    public string SerialPort { get; set; } = null!;
    public List<DeploymentFile> Files { get; set; } = null!;
}
