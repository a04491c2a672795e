using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Talritra.DeviceManager.Tests;

/// <summary>
/// Starts stubs/ApiServer on a free loopback port, once for the test class.
/// </summary>
public sealed class ApiServerFixture : IDisposable
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// This is the test assembly's output folder relative to the test project, for example
    /// bin/Debug/…; the same relative path is applied to the ApiServer and CLI projects, so all
    /// three must be built with the same configuration and framework.
    /// </summary>
    public static readonly string Build = Path.GetRelativePath(
        Path.Combine(Root, "tests", "Talritra.DeviceManager.Tests"), AppContext.BaseDirectory);

    private readonly Process _server;

    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";

    public ApiServerFixture()
    {
        // The working directory is the ApiServer folder because the server resolves data/ from its
        // content root, which by default is the current directory.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.Combine(Root, "stubs", "ApiServer") };
        start.ArgumentList.Add(Path.Combine(Root, "stubs", "ApiServer", Build, "ApiServer.dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(Url);
        // Standard output is redirected and drained asynchronously below, so the server's logging
        // cannot fill the pipe and stall it.
        start.RedirectStandardOutput = true;
        _server = Process.Start(start)!;
        _server.BeginOutputReadLine();
        using var client = new HttpClient();
        // There are up to 101 attempts with 200 ms sleeps between them, about 20 s in all; when i
        // reaches 100 the filter is false, so the last exception escapes and the fixture fails.
        for (var i = 0; ; i++)
        {
            try
            {
                client.GetAsync(Url + "/firmwareversions").Result.EnsureSuccessStatusCode();
                return;
            }
            catch (Exception) when (i < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused loopback port, which is read back and then released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // This walks up from the test binaries to the folder that holds the solution file; at the
        // filesystem root Parent is null, so a missing solution file ends in an exception.
        while (!File.Exists(Path.Combine(dir.FullName, "TalritraDeviceManager.slnx")))
        {
            dir = dir.Parent!;
        }
        return dir.FullName;
    }

    public void Dispose()
    {
        // Passing true kills the whole process tree, not only the dotnet host.
        _server.Kill(true);
        _server.Dispose();
    }
}

/// <summary>
/// Each job run through the built CLI as a user runs it, against the stand-in server and a fresh
/// copy of the sample boards.
/// </summary>
public class JobTests : IClassFixture<ApiServerFixture>
{
    private readonly ApiServerFixture _server;
    private readonly string _boards = Directory.CreateTempSubdirectory("boards-").FullName;

    public JobTests(ApiServerFixture server)
    {
        _server = server;
        // Only top-level files are copied, so every board starts without a storage folder.
        foreach (var board in Directory.GetFiles(Path.Combine(ApiServerFixture.Root, "stubs", "boards")))
        {
            File.Copy(board, Path.Combine(_boards, Path.GetFileName(board)));
        }
    }

    private string Run(string input, params string[] args) => RunAt(_server.Url, input, args);

    private string RunAt(string apiUrl, string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(ApiServerFixture.Root, "Talritra.DeviceManager.Cli", ApiServerFixture.Build,
            "Talritra.DeviceManager.Cli.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["TALRITRA_API_URL"] = apiUrl;
        start.Environment["CLOUDSMITH_API_URL"] = apiUrl;
        start.Environment["NANOFRAMEWORK_BOARDS"] = _boards;
        using var cli = Process.Start(start)!;
        // Stdin is closed after one line, so any later prompt reads end of input. Output is read
        // fully before waiting on exit.
        cli.StandardInput.WriteLine(input);
        cli.StandardInput.Close();
        var output = cli.StandardOutput.ReadToEnd();
        cli.WaitForExit();
        Assert.Equal(0, cli.ExitCode);
        return output;
    }

    private string BoardFile(string port) => Path.Combine(_boards, port + ".json");

    private void AssertUpdated(string port)
    {
        var board = JsonNode.Parse(File.ReadAllText(BoardFile(port)))!;
        // These values come from the sample data: the runtime version set by the flash, the app
        // version taken from the deployed image, and config.json copied onto drive I.
        Assert.Equal("1.9.1.5", (string?)board["nanoFrameworkVersion"]);
        Assert.Equal("1.2.0", (string?)board["assemblies"]![0]!["version"]);
        Assert.True(File.Exists(Path.Combine(_boards, port, "I", "config.json")));
    }

    [Fact]
    public void Start_ListsTheBoardsWithTheUpdateEachCanTake()
    {
        var output = Run("");

        Assert.StartsWith("Talritra Device Manager version ", output);
        Assert.Contains("1 - Device: ESP32_REV0 at COM3 -> 1.2.0", output);
        Assert.Contains("2 - Device: ESP32_C3 at COM4 -> no newer version", output);
    }

    [Fact]
    public void UpdateFromTheList_FlashesTheChosenBoard_OrSaysThereIsNoNewerVersion()
    {
        Assert.Contains("Update completed.", Run("1"));
        AssertUpdated("COM3");

        Assert.Contains("No newer version available for this device.", Run("2"));
    }

    [Fact]
    public void UpdateAtAPort_AsksFirst_AndFindsNoBoardAtAnEmptyPort()
    {
        var before = File.ReadAllText(BoardFile("COM4"));
        Assert.Contains("Deploy app version 1.2.0 [Y/n]?", Run("n", "COM4", "true", "115200"));
        // Answering n must leave the board file byte-for-byte unchanged.
        Assert.Equal(before, File.ReadAllText(BoardFile("COM4")));

        Assert.Contains("Device found: ESP32-C3 - ESP32-C3.", Run("y", "COM4", "true", "115200"));
        AssertUpdated("COM4");

        // COM9 has no board file, so nothing answers there.
        Assert.Contains("No device found at COM9.", Run("", "COM9"));
    }

    [Fact]
    public void Errors_BadArgumentsAndUnreachableServersAreReported()
    {
        Assert.Contains("Error occured: ", Run("", "COM3", "maybe"));
        // A freshly freed port has no listener, so every API call fails; like the bad argument
        // "maybe", this still ends with exit code 0.
        Assert.Contains("Error occured: ", RunAt($"http://127.0.0.1:{ApiServerFixture.FreePort()}", ""));
    }
}
