// Stand-in for the nanoFramework debugger and firmware flasher libraries and the boards they drive.
// It holds only what HardwareService calls. Each simulated board is a file PORT.json in the folder
// that the environment variable NANOFRAMEWORK_BOARDS names; the folder PORT/ beside it is the
// board's storage. Exit codes are 0 for success.
using System.Text.Json;
using nanoFramework.Tools.FirmwareFlasher;

namespace nanoFramework.Tools.Debugger
{
    public abstract class ConnectionPort
    {
        public string InstanceId { get; init; } = "";
    }

    public class DeviceAssembly
    {
        public string Name { get; set; } = "";
        public Version? Version { get; set; }
    }

    public class DeviceInfo
    {
        public List<DeviceAssembly> Assemblies { get; init; } = [];
    }

    public class NanoDevice
    {
        public string TargetName { get; init; } = "";
        public ConnectionPort ConnectionPort { get; init; } = null!;
        public DeviceInfo DeviceInfo { get; init; } = new();
    }

    /// <summary>
    /// One simulated board, read from and written back to its JSON file.
    /// </summary>
    internal class Board
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

        public string TargetName { get; set; } = "";
        public int BaudRate { get; set; }
        public string ChipName { get; set; } = "";
        public string ChipType { get; set; } = "";
        public string NanoFrameworkVersion { get; set; } = "";
        public List<DeviceAssembly> Assemblies { get; set; } = [];

        public static string Folder => Environment.GetEnvironmentVariable("NANOFRAMEWORK_BOARDS") ?? "";

        public static string StoragePath(string port) => Path.Combine(Folder, port);

        private static string FilePath(string port) => Path.Combine(Folder, port + ".json");

        public static IEnumerable<string> Ports() => Folder != "" && Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, "*.json").Select(f => Path.GetFileNameWithoutExtension(f))
            : [];

        public static Board? Load(string port)
        {
            return Folder != "" && File.Exists(FilePath(port))
                ? JsonSerializer.Deserialize<Board>(File.ReadAllText(FilePath(port)), Options)
                : null;
        }

        public void Save(string port) => File.WriteAllText(FilePath(port), JsonSerializer.Serialize(this, Options));
    }
}

namespace nanoFramework.Tools.Debugger.PortSerial
{
    public class PortSerial : ConnectionPort
    {
        public int BaudRate { get; init; }
    }
}

namespace nanoFramework.Tools.FirmwareFlasher
{
    using nanoFramework.Tools.Debugger;

    public enum VerbosityLevel
    {
        Normal,
        Diagnostic
    }

    public class NanoDeviceOperations
    {
        public IEnumerable<NanoDevice> ListDevices(bool getDetails)
        {
            return Board.Ports().Select(port => (port, board: Board.Load(port)!)).Select(b => new NanoDevice
            {
                TargetName = b.board.TargetName,
                ConnectionPort = new Debugger.PortSerial.PortSerial { InstanceId = b.port, BaudRate = b.board.BaudRate },
                DeviceInfo = new DeviceInfo { Assemblies = b.board.Assemblies }
            }).ToList();
        }

        /// <summary>
        /// The simulated app image is text: one "AssemblyName Version" a line, which become the
        /// board's assemblies.
        /// </summary>
        public int DeployApplication(string port, string binFile, VerbosityLevel verbosity)
        {
            var board = Board.Load(port);
            if (board == null || !File.Exists(binFile))
            {
                return 1;
            }

            board.Assemblies = File.ReadAllLines(binFile).Where(l => l.Trim() != "")
                .Select(l => l.Trim().Split(' ', 2))
                .Select(p => new DeviceAssembly { Name = p[0], Version = Version.Parse(p[1]) }).ToList();
            board.Save(port);
            return 0;
        }
    }

    public class EspDeviceDetails
    {
        public string ChipName { get; init; } = "";
        public string ChipType { get; init; } = "";
    }

    public class EspTool(string serialPort, int baudRate, string flashMode, int flashFrequency, object? partitionTable,
        VerbosityLevel verbosity)
    {
        public string SerialPort { get; } = serialPort;

        /// <summary>
        /// Null when no board answers on the port.
        /// </summary>
        public EspDeviceDetails? GetDeviceDetails(string? targetName, bool arg2, bool arg3, bool arg4)
        {
            var board = Board.Load(SerialPort);
            return board == null ? null : new EspDeviceDetails { ChipName = board.ChipName, ChipType = board.ChipType };
        }
    }

    public static class Esp32Operations
    {
        /// <summary>
        /// Writes the runtime version to the board, after deleting its storage when eraseConfig is
        /// set. The other arguments are taken as HardwareService passes them and not used.
        /// </summary>
        public static Task<int> UpdateFirmwareAsync(EspTool espTool, EspDeviceDetails? deviceDetails, string? arg3,
            bool arg4, string? fwVersion, bool arg6, bool arg7, string? arg8, string? arg9, string? arg10,
            string? arg11, bool arg12, bool arg13, VerbosityLevel verbosity, string? arg15, bool eraseConfig)
        {
            var board = Board.Load(espTool.SerialPort);
            if (board == null || fwVersion == null)
            {
                return Task.FromResult(1);
            }

            var storage = Board.StoragePath(espTool.SerialPort);
            if (eraseConfig && Directory.Exists(storage))
            {
                Directory.Delete(storage, true);
            }

            board.NanoFrameworkVersion = fwVersion;
            board.Save(espTool.SerialPort);
            return Task.FromResult(0);
        }
    }
}

namespace nanoFramework.Tools.FirmwareFlasher.FileDeployment
{
    using nanoFramework.Tools.Debugger;

    public class FileDeploymentManager(string configFile, string serialPort, VerbosityLevel verbosity)
    {
        private record DeploymentFile(string SourceFilePath, string DestinationFilePath);

        private record DeploymentConfiguration(string SerialPort, List<DeploymentFile> Files);

        /// <summary>
        /// Copies each file into the board's storage, the drive as a subfolder: I:\a.json goes to
        /// PORT/I/a.json.
        /// </summary>
        public async Task<int> DeployAsync()
        {
            var config = JsonSerializer.Deserialize<DeploymentConfiguration>(await File.ReadAllTextAsync(configFile));
            if (Board.Load(serialPort) == null || config == null)
            {
                return 1;
            }

            foreach (var file in config.Files)
            {
                if (!File.Exists(file.SourceFilePath))
                {
                    return 1;
                }

                var target = Path.Combine(Board.StoragePath(serialPort),
                    file.DestinationFilePath.Replace(@":\", "/").Replace('\\', '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file.SourceFilePath, target, true);
            }

            return 0;
        }
    }
}
