/*
 * Keeps provisioning state as files under the PathLayout folders: it creates those folders, checks
 * for the tunnel config, writes it, and reads or mints the installation id.
 */
namespace RalriLia.Service;

internal sealed class FileProvisioningStorage : IProvisioningStorage
{
    public void EnsureDirectories()
    {
        Directory.CreateDirectory(PathLayout.CommonDataDirectory);
        Directory.CreateDirectory(PathLayout.WireGuardConfigDirectory);
    }

    public bool ConfigExists() => File.Exists(PathLayout.WireGuardConfigPath);

    public string GetOrCreateInstallationId()
    {
        if (File.Exists(PathLayout.InstallationIdPath))
        {
            return File.ReadAllText(PathLayout.InstallationIdPath).Trim();
        }

        // Writing here needs the data folder, so EnsureDirectories must run first.
        var installationId = Guid.NewGuid().ToString();
        File.WriteAllText(PathLayout.InstallationIdPath, installationId);
        return installationId;
    }

    public void WriteConfig(string configText) => File.WriteAllText(PathLayout.WireGuardConfigPath, configText);
}
