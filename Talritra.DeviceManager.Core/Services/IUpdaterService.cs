/*
 * Device discovery and update workflow. A device needs UpdatableTo set by a listing call before
 * UpdateDevice.
 */
namespace Talritra.DeviceManager.Core.Services;

public interface IUpdaterService
{
    Task<IEnumerable<Interface.Model.Device>> GetDevicesList();
    
    Task UpdateDevice(Interface.Model.Device device, bool eraseConfig);
    Task<Interface.Model.Device?> GetDeviceAtComPort(string comPort, int baudRate);
}
