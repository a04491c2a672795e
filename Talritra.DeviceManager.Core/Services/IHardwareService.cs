/*
 * Hardware operations used by UpdaterService: listing boards, probing a port, and running the
 * staged firmware update.
 */
using Talritra.DeviceManager.Core.Model;

namespace Talritra.DeviceManager.Core.Services;

public interface IHardwareService
{
    IEnumerable<Interface.Model.Device> GetDevices();

    Task UpdateFirmware(string comPort, int baudRate, Version nanoFrameworkVersion, DeploymentFileSet fileSet,
        bool eraseConfig);

    Interface.Model.Device? GetDeviceAtComPort(string comPort, int baudRate);
}
