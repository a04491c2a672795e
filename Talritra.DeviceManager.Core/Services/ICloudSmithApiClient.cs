/*
 * Looks up published nanoFramework packages for the given target names.
 */
using Talritra.DeviceManager.Interface.Model;

namespace Talritra.DeviceManager.Core.Services;

public interface ICloudSmithApiClient
{
    Task<IEnumerable<NanoFrameworkPackage>> GetNanoFrameworkVersions(IEnumerable<string> targets);
}
