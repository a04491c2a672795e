/*
 * Coordinates the update workflow on top of the hardware, API, download and temp storage services.
 * Listing or probing devices attaches to each one an UpdatableTo version chosen from the published
 * firmware list. UpdateDevice needs that value: it fetches the matching firmware record, downloads
 * its archive into the temp folder, unpacks it, and hands the result to
 * IHardwareService.UpdateFirmware. Progress is logged with CustomOutputLogger.EventId so it
 * reaches the custom output.
 */
using Microsoft.Extensions.Logging;
using Talritra.DeviceManager.Core.Logging;
using Device = Talritra.DeviceManager.Interface.Model.Device;

namespace Talritra.DeviceManager.Core.Services;
public class UpdaterService : IUpdaterService
{
    private readonly IHardwareService _hardwareService;
    private readonly IDeviceManagerApiClient _deviceManagerApiClient;
    private readonly IFirmwareDownloader _firmwareDownloader;
    private readonly ICloudSmithApiClient _cloudSmithApiClient;
    private readonly ITempStorageService _tempStorageService;
    private readonly ILogger _logger;

    public UpdaterService(IHardwareService hardwareService, IDeviceManagerApiClient deviceManagerApiClient,
        IFirmwareDownloader firmwareDownloader, ICloudSmithApiClient cloudSmithApiClient, ITempStorageService tempStorageService, ILogger<UpdaterService> logger)
    {
        _hardwareService = hardwareService;
        _deviceManagerApiClient = deviceManagerApiClient;
        _firmwareDownloader = firmwareDownloader;
        _cloudSmithApiClient = cloudSmithApiClient;
        _tempStorageService = tempStorageService;
        _logger = logger;
    }

    public async Task<IEnumerable<Device>> GetDevicesList()
    {
        _logger.LogInformation(CustomOutputLogger.EventId, "Searching for connected devices...");
        var connectedDevices = _hardwareService.GetDevices().ToArray();
        _logger.LogInformation(CustomOutputLogger.EventId, $"Found {connectedDevices.Length} device(s).");

        // With no devices attached, neither remote service is called.
        if (connectedDevices.Length == 0)
        {
            return connectedDevices;
        }

        _logger.LogInformation(CustomOutputLogger.EventId, "Checking for updates...");
        // Only distinct target names are sent, so several boards of one target appear in the
        // request once.
        var nfVersions =
            await _cloudSmithApiClient.GetNanoFrameworkVersions(connectedDevices.Select(d => d.TargetName).Distinct());
        // Firmware records are kept only when their nanoFramework version matches a package
        // published for a connected target. They are then grouped by package name, keeping the
        // highest AppVersion per name; for example, records 1.2 and 1.5 for one target leave 1.5.
        var firmwareVersions = (await _deviceManagerApiClient.GetFirmwareVersions()).Join(nfVersions,
            a => a.NanoFrameworkVersion,
            n => n.Version,
            (a, n) => new { n.Name, Info = a }).GroupBy(g => g.Name, v => v.Info)
            .ToDictionary(k => k.Key, v => v.MaxBy(s => s.AppVersion));
        foreach (var device in connectedDevices)
        {
            // The package name must equal the device's TargetName. With 1.5 available, a device at
            // 1.3 gets UpdatableTo 1.5, while a device already at 1.5 gets null.
            device.UpdatableTo = firmwareVersions.ContainsKey(device.TargetName)
                                 && firmwareVersions[device.TargetName]!.AppVersion > device.AppVersion
                ? firmwareVersions[device.TargetName]!.AppVersion
                : null;
        }
        _logger.LogInformation(CustomOutputLogger.EventId,
            $"Update found for {connectedDevices.Count(d => d.UpdatableTo != null)} device(s).");
        return connectedDevices;
    }

    public async Task<Device?> GetDeviceAtComPort(string comPort, int baudRate)
    {
        _logger.LogInformation(CustomOutputLogger.EventId,
            "Searching for connected device at " + comPort + "...");
        
        var device = _hardwareService.GetDeviceAtComPort(comPort, baudRate);
        
        if (device == null)
        {
            _logger.LogInformation(CustomOutputLogger.EventId, "No device found at " + comPort + ".");
            return null;
        }
        
        _logger.LogInformation(CustomOutputLogger.EventId, $"Device found: {device.ChipName} - {device.ChipType}.");
        
        _logger.LogInformation(CustomOutputLogger.EventId, "Checking for updates...");
        var firmwareVersions = await _deviceManagerApiClient.GetFirmwareVersions();
        // A port-probed device is offered the newest firmware overall, with no target matching and
        // no comparison against its current version. An empty list leaves UpdatableTo null.
        var latestFirmware = firmwareVersions?.MaxBy(v => v.AppVersion);
        device.UpdatableTo = latestFirmware?.AppVersion;
        
        return device;
    }

    public async Task UpdateDevice(Device device, bool eraseConfig)
    {
        // UpdatableTo must have been set by GetDevicesList or GetDeviceAtComPort first.
        if (device.UpdatableTo == null)
        {
            throw new InvalidOperationException("No firmware available for this device");
        }
        
        var firmware = await _deviceManagerApiClient.GetFirmwareVersion(device.UpdatableTo);
        if (firmware == null)
        {
            throw new InvalidOperationException("No firmware available for this device");
        }
        
        // The firmware file name becomes the download path inside the temp folder, and UnpackFiles
        // later requires it to end in .zip.
        var firmwareFile = _tempStorageService.GetFilePath(firmware.FileName);
        
        _logger.LogInformation(CustomOutputLogger.EventId, "Downloading firmware " + firmware.FileName + "...");
        
        await _firmwareDownloader.DownloadFile(new Uri(firmware.DownloadUrl), firmwareFile);
        
        // Unpacking goes into a folder beside the download, so everything stays under the temp
        // folder that is removed on Dispose.
        var fileSet = _tempStorageService.UnpackFiles(firmwareFile);
        
        _logger.LogInformation(CustomOutputLogger.EventId,
            $"Updating device firmware {device.TargetName} at {device.ComPort}...");
        // The firmware record's nanoFramework version, not the device's, selects the runtime to
        // flash.
        await _hardwareService.UpdateFirmware(device.ComPort, device.BaudRate, firmware.NanoFrameworkVersion, fileSet, eraseConfig);
    }
}
