/*
 * Runs a console tool that finds devices on serial ports and deploys newer firmware to them. Main
 * registers hardware, HTTP API, download, updater and temp storage services in a
 * dependency-injection container and routes log output to the console. It then resolves the
 * updater service to do the work. With a port argument it checks that one device and asks for
 * confirmation; without one it lists the devices the updater reports and lets the user pick one by
 * number.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talritra.DeviceManager.Core.Logging;
using Talritra.DeviceManager.Core.Services;
using Talritra.DeviceManager.Interface.Model;

namespace Talritra.DeviceManager.Cli;

class Program
{
    /// <summary>
    /// Baud rate used when the third argument is absent.
    /// </summary>
    private const int DefaultBaudRate = 921600;

    static async Task Main(string[] args)
    {
        System.Console.ForegroundColor = ConsoleColor.White;
        System.Console.WriteLine($"Talritra Device Manager version {Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion}");
        System.Console.WriteLine();
        var services = new ServiceCollection();

        services.AddSingleton<IHardwareService, HardwareService>();
        services.AddHttpClient<IDeviceManagerApiClient, DeviceManagerApiClient>(c =>
        {
            // The environment variable, when set, replaces the default base address without a
            // rebuild.
            c.BaseAddress = new Uri(Environment.GetEnvironmentVariable("TALRITRA_API_URL") ?? "https://api.talritra.example");
        });
        services.AddHttpClient<ICloudSmithApiClient, CloudSmithApiClient>(c =>
            c.BaseAddress = new Uri(Environment.GetEnvironmentVariable("CLOUDSMITH_API_URL") ?? "https://api.cloudsmith.io"));
        services.AddSingleton<IFirmwareDownloader, FirmwareDownloader>();
        services.AddSingleton<IUpdaterService, UpdaterService>();

        services.AddSingleton<ITempStorageService, TempStorageService>();

        services.AddLogging(builder =>
        {
            builder.ClearProviders();
            builder.AddProvider(new CustomOutputLoggerProvider());
            builder.SetMinimumLevel(LogLevel.Information); // Adjust log level as needed
        });
        // Each log line first resets the colour to white, so it isn't shown in a colour left by
        // earlier console writes such as the green completion message.
        CustomOutputLogger.WriteAction = (s) => { System.Console.ForegroundColor = ConsoleColor.White; System.Console.WriteLine(s); };
        try
        {
            // Build service provider
            await using var serviceProvider = services.BuildServiceProvider();
            // Use the updater service
            var updaterService = serviceProvider.GetRequiredService<IUpdaterService>();

            // Positional arguments are port, erase flag and baud rate. bool.Parse and int.Parse
            // throw on text like "yes" or "fast", and the catch below reports that as an error.
            var comPort = args.Length > 0 ? args[0] : string.Empty;
            var eraseConfig = args.Length > 1 ? bool.Parse(args[1]) : false;
            var baudRate = args.Length > 2 ? int.Parse(args[2]) : DefaultBaudRate;

            if (comPort != string.Empty)
            {
                var device = await updaterService.GetDeviceAtComPort(comPort, baudRate);
                // If no device answers or it has no newer version, the program ends without
                // further output.
                if (device != null && device.UpdatableTo is not null)
                {
                    System.Console.WriteLine($"Deploy app version {device.UpdatableTo} [Y/n]?");
                    var input = Console.ReadLine();
                    // Only "n" or "N" cancels, so an empty line or end of input counts as yes.
                    if (input != null && input.ToLower() == "n")
                        return;
                    await updaterService.UpdateDevice(device, eraseConfig);
                }
            }
            else
            {
                Device[] devices = (await updaterService.GetDevicesList()).ToArray();
                System.Console.WriteLine();
                System.Console.WriteLine("Available updates:");
                for(var devInd = 0; devInd < devices.Length; devInd++)
                {
                    System.Console.WriteLine($"{devInd+1} - Device: {devices[devInd].TargetName} at {devices[devInd].ComPort} -> {devices[devInd].UpdatableTo?.ToString() ?? "no newer version"}");
                }
                System.Console.WriteLine($"Enter device number to update or press [enter] to exit.");
                // Choices are 1-based. With three devices, "2" selects devices[1], while "0", "4",
                // an empty line or non-numeric text exits without updating.
                if (int.TryParse(Console.ReadLine(), out var selectedIndex) && selectedIndex > 0 && selectedIndex <= devices.Length)
                {
                    var selectedDevice = devices.ElementAt(selectedIndex-1);
                    if (selectedDevice.UpdatableTo is null)
                    {
                        System.Console.WriteLine($"No newer version available for this device.");
                        return;
                    }
                    else
                    {
                        System.Console.WriteLine($"Updating device {selectedDevice.TargetName} at {selectedDevice.ComPort} to version {selectedDevice.UpdatableTo}");
                        // This interactive path never erases configuration; only the command-line
                        // flag can request that.
                        await updaterService.UpdateDevice(selectedDevice, false);
                        System.Console.WriteLine();
                        System.Console.ForegroundColor = ConsoleColor.Green;
                        System.Console.WriteLine($"Update completed.");
                        System.Console.ForegroundColor = ConsoleColor.White;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message is shown, without stack trace or inner exceptions.
            System.Console.WriteLine("Error occured: " + ex.Message);
        }
    }
}
