/*
 * Result of unpacking a firmware archive: an optional application image plus the files to copy.
 */
namespace Talritra.DeviceManager.Core.Model;
public class DeploymentFileSet
{
    public string FirmwareFile { get; set; } = null!;
    public IEnumerable<string> FilesToDeploy { get; set; } = null!;
}
