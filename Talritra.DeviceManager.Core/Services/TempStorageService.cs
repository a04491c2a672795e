/*
 * Owns one uniquely named folder under the system temp path, which is created in the constructor
 * and deleted with its contents on Dispose. GetFilePath only builds paths inside that folder and
 * creates no files. UnpackFiles extracts a zip into a folder named after the archive, placed
 * beside it. It then reports the top-level .bin and the files under FileSystem.
 */
using System.IO.Compression;
using Talritra.DeviceManager.Core.Model;

namespace Talritra.DeviceManager.Core.Services;

public class TempStorageService : IDisposable, ITempStorageService
{
    private readonly string _tempFolder;

    public TempStorageService()
    {
        _tempFolder = Path.Combine(Path.GetTempPath(), $"talritra-{Guid.NewGuid()}");
        Directory.CreateDirectory(_tempFolder);
    }

    public string GetFilePath(string fileName)
    {
        return Path.Combine(_tempFolder, fileName);
    }

    public void Dispose()
    {
        Directory.Delete(_tempFolder, true);
    }

    public DeploymentFileSet UnpackFiles(string localFilePath)
    {
        // The extension check is exact and case-sensitive, so a name ending in .ZIP is rejected.
        if (Path.GetExtension(localFilePath) != ".zip")
        {
            throw new ArgumentException("Not a zip file");
        }

        // For C:\t\fw.zip this gives C:\t\fw\. The trailing separator keeps the prefix check below
        // from also accepting a sibling such as C:\t\fw2.
        var tempFolder = Path.Combine(Path.GetDirectoryName(localFilePath)!, Path.GetFileNameWithoutExtension(localFilePath))+Path.DirectorySeparatorChar;
        Directory.CreateDirectory(tempFolder);
        using (var archive = ZipFile.OpenRead(localFilePath))
        {
            foreach (var entry in archive.Entries)
            {
                var entryPath = Path.GetFullPath(Path.Combine(tempFolder, entry.FullName));
                // Entries whose resolved path leaves the extraction folder, such as ../x.txt, are
                // skipped rather than extracted.
                if (!entryPath.StartsWith(tempFolder, StringComparison.Ordinal))
                {
                    continue;
                }
                if (Path.EndsInDirectorySeparator(entryPath))
                {
                    Directory.CreateDirectory(entryPath);
                }
                else
                {
                    if (!Directory.Exists(Path.GetDirectoryName(entryPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(entryPath)!);
                    }
                    // ExtractToFile without the overwrite flag throws if the file already exists.
                    entry.ExtractToFile(entryPath);
                }
            }
        }

        // Only top-level .bin files count, and the first one returned is used. GetFiles throws if
        // the archive had no FileSystem folder.
        return new DeploymentFileSet
        {
            FirmwareFile = Directory.GetFiles(tempFolder, "*.bin").FirstOrDefault()!,
            FilesToDeploy = Directory.GetFiles(Path.Combine(tempFolder, "FileSystem"))
        };
    }
}
