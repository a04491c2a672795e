/*
 * Gives paths in a scratch folder and unpacks downloaded archives into deployable file sets.
 */
using Talritra.DeviceManager.Core.Model;

namespace Talritra.DeviceManager.Core.Services;

public interface ITempStorageService
{
    string GetFilePath(string fileName);
    DeploymentFileSet UnpackFiles(string localFilePath);
}
