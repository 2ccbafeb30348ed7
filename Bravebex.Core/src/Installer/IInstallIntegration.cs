namespace Qs.Installer.Core;

/// <summary>What an install changes beside the executable; Restore undoes only what Apply changed.</summary>
public interface IInstallIntegration
{
    void Apply();
    void Restore();
}
