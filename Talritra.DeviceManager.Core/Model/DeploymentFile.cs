/*
 * Pairs one local source file with its destination path, serialized into the deploy JSON manifest.
 */
namespace Talritra.DeviceManager.Core.Model;

internal class DeploymentFile
{
    public string DestinationFilePath { get; set; } = null!;
    public string SourceFilePath { get; set; } = null!;
}
