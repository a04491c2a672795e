/*
 * Reads published application firmware records, either all of them or the one for a version.
 * UpdateDevice treats null as no firmware.
 */
using Talritra.DeviceManager.Interface.Model;

namespace Talritra.DeviceManager.Core.Services;

public interface IDeviceManagerApiClient
{
    Task<IEnumerable<FirmwareInfo>> GetFirmwareVersions();
    Task<FirmwareInfo?> GetFirmwareVersion(Version version);
}
