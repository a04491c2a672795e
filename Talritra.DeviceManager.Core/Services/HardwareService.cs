/*
 * Talks to ESP32 boards over serial ports through the nanoFramework tooling: it lists connected
 * nanoFramework devices, probes a single port with esptool, and runs the full update. An update
 * first flashes the nanoFramework firmware, then optionally deploys the application image, then
 * copies extra files using a JSON manifest written into the ITempStorageService folder. Each stage
 * that returns a non-zero exit code throws, so a later stage runs only after the earlier ones
 * succeed. Progress messages carry CustomOutputLogger.EventId so they reach the custom output.
 */
using Microsoft.Extensions.Logging;
using nanoFramework.Tools.Debugger;
using nanoFramework.Tools.Debugger.PortSerial;
using nanoFramework.Tools.FirmwareFlasher;
using Talritra.DeviceManager.Core.Logging;
using Talritra.DeviceManager.Core.Model;
using Talritra.DeviceManager.Interface.Model;

namespace Talritra.DeviceManager.Core.Services;

public class HardwareService : IHardwareService
{
    private readonly ILogger _logger;
    private readonly ITempStorageService _tempStorageService;

    public HardwareService(ILogger<HardwareService> logger, ITempStorageService tempStorageService)
    {
        _logger = logger;
        _tempStorageService = tempStorageService;
    }

    public IEnumerable<Interface.Model.Device> GetDevices()
    {
        // Devices are listed once here, but the returned query projects and sorts lazily each time
        // it is enumerated. Ports sort as strings, so COM10 comes before COM2.
        var nanoDevices = new NanoDeviceOperations().ListDevices(true);
        // The app version comes from the assembly with that exact name. SingleOrDefault throws if
        // two assemblies share the name, and the result is null if none matches or the assembly
        // list is null.
        return nanoDevices.Select(d => new Interface.Model.Device
        {
            TargetName = d.TargetName,
            ComPort = d.ConnectionPort.InstanceId,
            BaudRate = (d.ConnectionPort as PortSerial)!.BaudRate,
            AppVersion = d.DeviceInfo.Assemblies?.SingleOrDefault(a => a.Name == "Talritra.Device.Esp32.App")?.Version
        }).OrderBy(d => d.ComPort);
    }

    public Interface.Model.Device? GetDeviceAtComPort(string comPort, int baudRate)
    {
        // Reads chip details through esptool. A null result means nothing answered, and a found
        // device comes back without a target name or an app version.
        var deviceInfo = new EspTool(comPort, baudRate, "dio", 40, null, VerbosityLevel.Normal).GetDeviceDetails(null, false, false, false);
        if (deviceInfo == null)
        {
            return null;
        }

        return new Interface.Model.Device
        {
            ChipName = deviceInfo.ChipName,
            ChipType = deviceInfo.ChipType,
            ComPort = comPort,
            BaudRate = baudRate,
            AppVersion = null
        };
    }

    public async Task UpdateFirmware(string comPort, int baudRate, Version nanoFrameworkVersion,
        DeploymentFileSet fileSet, bool eraseConfig)
    {
        _logger.LogInformation(CustomOutputLogger.EventId, "Connecting to device on " + comPort + "...");
        
        var espTool = new EspTool(comPort, baudRate, "dio", 40, null, VerbosityLevel.Normal);
        var deviceInfo = espTool.GetDeviceDetails(null, false, false, false);
        
        _logger.LogInformation(CustomOutputLogger.EventId, "Updating NanoFramework firmware...");
        
        var result = await Esp32Operations.UpdateFirmwareAsync(
            espTool,
            deviceInfo,
            null,
            true,
            nanoFrameworkVersion.ToString(),
            false,
            false,
            null,
            null,
            null,
            null,
            true,
            false,
            VerbosityLevel.Normal,
            null,
            eraseConfig);
        
        // Any non-zero exit code from the flash aborts the update before the application or files
        // are touched.
        if (result != 0)
        {
            throw new Exception($"Firmware update failed with exit code {result}");
        }

        // Blocks the calling thread for five seconds before the device is contacted again through
        // the nanoFramework operations.
        Thread.Sleep(5000);

        // UnpackFiles yields a null FirmwareFile when the archive has no top-level .bin, which
        // skips this stage.
        if (!string.IsNullOrEmpty(fileSet.FirmwareFile))
        {
            _logger.LogInformation(CustomOutputLogger.EventId, "Updating Talritra firmware...");
            
            var devOps = new NanoDeviceOperations();
            var appResult = devOps.DeployApplication(comPort, fileSet.FirmwareFile, VerbosityLevel.Diagnostic);
            if (appResult != 0)
            {
                throw new Exception($"Application deployment failed with exit code {appResult}");
            }
        }

        // An empty file list skips this stage.
        if (fileSet.FilesToDeploy.Any())
        {
            _logger.LogInformation(CustomOutputLogger.EventId, "Deploying Talritra files...");
            
            // The manager is given the path of the JSON manifest written by
            // CreateFileDeploymentFile.
            var fileDeploymentFile = CreateFileDeploymentFile(fileSet.FilesToDeploy, comPort);

            var fileDeploymentManager = new nanoFramework.Tools.FirmwareFlasher.FileDeployment.FileDeploymentManager(fileDeploymentFile,
                comPort,
                VerbosityLevel.Normal);

            var filesResult = await fileDeploymentManager.DeployAsync();
            if (filesResult != 0)
            {
                throw new Exception($"Files deployment failed with exit code {filesResult}");
            }
        }
    }

    public string CreateFileDeploymentFile(IEnumerable<string> files, string comPort)
    {
        // Each file keeps only its name and is targeted at the root of I:, so
        // C:\tmp\fw\FileSystem\cfg.json maps to I:\cfg.json. Two sources with the same name get
        // the same destination.
        var fileDeploymentConfiguration = new FileDeploymentConfiguration
        {
            SerialPort = comPort,
            Files = files.Select(f => new DeploymentFile
            {
                SourceFilePath = f,
                DestinationFilePath = @"I:\" + Path.GetFileName(f)
            }).ToList()
        };
        
        // The manifest is always named deploy.json in the temp folder, so each call overwrites the
        // previous one.
        var jsonFile = _tempStorageService.GetFilePath("deploy.json");
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(fileDeploymentConfiguration);
        File.WriteAllText(jsonFile, json);
        return jsonFile;
    }
}
