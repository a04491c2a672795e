/*
 * Calls Core services directly rather than through processes. The tests cover how
 * TempStorageService unpacks zips, the deployment file that HardwareService writes, and which
 * messages CustomOutputLogger passes on. Each test instance gets its own temporary storage, which
 * is disposed after the test.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Talritra.DeviceManager.Core.Logging;
using Talritra.DeviceManager.Core.Services;

namespace Talritra.DeviceManager.Tests;

public class RuleTests : IDisposable
{
    private readonly TempStorageService _storage = new();

    public void Dispose() => _storage.Dispose();

    /// <summary>
    /// Each entry's content is its own name. The Guid keeps zip names apart, and the archive is
    /// disposed, and so written, when the method returns.
    /// </summary>
    private string MakeZip(params string[] entries)
    {
        var zipFile = _storage.GetFilePath($"{Guid.NewGuid()}.zip");
        using var archive = ZipFile.Open(zipFile, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(entry);
        }
        return zipFile;
    }

    [Fact]
    public void UnpackFiles_RefusesAFileThatIsNotAZip()
    {
        // Nothing is created at this path; only its name differs from a zip.
        Assert.Throws<ArgumentException>(() => _storage.UnpackFiles(_storage.GetFilePath("firmware.rar")));
    }

    [Fact]
    public void UnpackFiles_TakesTheTopLevelBinAndTheFileSystemFiles_AndSkipsEntriesThatClimbOut()
    {
        // Nested.bin sits under FileSystem, so it counts as a file to deploy, not firmware.
        // "../escaped.txt" would land in the storage root beside the zip.
        var zipFile = MakeZip("App.bin", "FileSystem/config.json", "FileSystem/Nested.bin", "../escaped.txt");

        var fileSet = _storage.UnpackFiles(zipFile);

        // Files are expected in a folder named after the zip, without its extension.
        var folder = Path.Combine(Path.GetDirectoryName(zipFile)!, Path.GetFileNameWithoutExtension(zipFile));
        Assert.Equal(Path.Combine(folder, "App.bin"), fileSet.FirmwareFile);
        Assert.Equal(new[] { "config.json", "Nested.bin" }, fileSet.FilesToDeploy.Select(Path.GetFileName).Order());
        Assert.False(File.Exists(_storage.GetFilePath("escaped.txt")));
    }

    [Fact]
    public void UnpackFiles_WithoutATopLevelBin_GivesNoFirmwareFile()
    {
        var fileSet = _storage.UnpackFiles(MakeZip("FileSystem/config.json"));

        Assert.Null(fileSet.FirmwareFile);
        Assert.Single(fileSet.FilesToDeploy);
    }

    [Fact]
    public void CreateFileDeploymentFile_PutsEachFileAtTheRootOfDriveI_ForThePort()
    {
        var hardware = new HardwareService(NullLogger<HardwareService>.Instance, _storage);

        var json = JObject.Parse(File.ReadAllText(
            hardware.CreateFileDeploymentFile(["pkg/FileSystem/cfg.json", "pkg/FileSystem/sub/data.txt"], "COM7")));

        Assert.Equal("COM7", (string?)json["SerialPort"]);
        Assert.Equal(new[] { "pkg/FileSystem/cfg.json", "pkg/FileSystem/sub/data.txt" },
            json["Files"]!.Select(f => (string?)f["SourceFilePath"]));
        // Subfolders are dropped: sub/data.txt becomes I:\data.txt, so two files with the same
        // name in different folders would get the same destination.
        Assert.Equal(new[] { @"I:\cfg.json", @"I:\data.txt" }, json["Files"]!.Select(f => (string?)f["DestinationFilePath"]));
    }

    [Fact]
    public void CustomOutputLogger_WritesOnlyItsOwnEventIdAtInformationOrAbove()
    {
        var written = new List<string>();
        // WriteAction is static and so is shared by every logger; this test captures messages
        // instead of printing them.
        CustomOutputLogger.WriteAction = written.Add;
        var logger = new CustomOutputLoggerProvider().CreateLogger("test");

        logger.LogInformation(CustomOutputLogger.EventId, "info");
        logger.LogError(CustomOutputLogger.EventId, "error");
        logger.LogDebug(CustomOutputLogger.EventId, "debug");
        logger.LogInformation(new EventId(5), "other event");

        // The debug message falls below Information, and the event-5 message has a different event
        // ID; both are dropped.
        Assert.Equal(new[] { "info", "error" }, written);
    }
}
