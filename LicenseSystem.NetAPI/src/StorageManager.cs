using System.Text.Json;

namespace LicenseSystem.NetAPI;

/// <summary>
/// Keeps the client's licence files in one local folder: the checked-out licence text, the backup
/// taken while a check-in is under way, and the shared lease state beside them.
/// </summary>
public class StorageManager
{
    private const string LicenseFileName = "license.jwt";
    private const string CheckInBackupFileName = "license.checkin.backup.json";
    private readonly string _directory;

    /// <summary>
    /// The folder defaults to the user's local application data under the application's name.
    /// </summary>
    public StorageManager(string applicationName, string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), applicationName, "License");
    }

    private string LicensePath => Path.Combine(_directory, LicenseFileName);
    private string CheckInBackupPath => Path.Combine(_directory, CheckInBackupFileName);

    public string GetLocalApplicationDirectory()
    {
        Directory.CreateDirectory(_directory);
        return _directory;
    }

    public IReadOnlyList<string> GetLicenseFilePaths() => [LicensePath];

    public bool HasUsableLicenseArtifact() => !string.IsNullOrWhiteSpace(ReadLicenseText());

    /// <summary>
    /// Null when no licence is stored.
    /// </summary>
    public string? ReadLicenseText()
    {
        try
        {
            return File.Exists(LicensePath) ? File.ReadAllText(LicensePath) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public void WriteLicenseText(string licenseText) => WriteAtomically(LicensePath, licenseText);

    public void DeleteLicense() => File.Delete(LicensePath);

    /// <summary>
    /// Null when there is no backup or it can't be read.
    /// </summary>
    public LicenseCheckInBackup? ReadCheckInBackup()
    {
        try
        {
            return File.Exists(CheckInBackupPath)
                       ? JsonSerializer.Deserialize<LicenseCheckInBackup>(File.ReadAllText(CheckInBackupPath))
                       : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return null;
        }
    }

    public void WriteCheckInBackup(LicenseCheckInBackup backup)
        => WriteAtomically(CheckInBackupPath, JsonSerializer.Serialize(backup));

    public void DeleteCheckInBackup() => File.Delete(CheckInBackupPath);

    private void WriteAtomically(string path, string text)
    {
        // Written beside the target and moved over it, so a reader never sees half a file.
        Directory.CreateDirectory(_directory);
        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(tempPath, text);
        File.Move(tempPath, path, overwrite: true);
    }
}
