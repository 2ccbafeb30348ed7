using System.Security.Cryptography;

namespace Qs.Installer.Core;

/// <summary>Replaces an installed client with a verified executable, putting the old one back on any failure.</summary>
public static class ClientReplacement
{
    public static void ValidateTarget(string target)
    {
        if (!Path.IsPathFullyQualified(target) || !File.Exists(target)) throw new InvalidDataException("Invalid update target.");
    }

    public static void Verify(string executable, ClientPackage package)
    {
        using var stream = File.OpenRead(executable);
        if (stream.Length != package.Bytes || !Convert.ToHexString(SHA256.HashData(stream)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update package does not match its release.");
    }

    public static void Apply(string target, string executable, ClientPackage package, IInstallIntegration integration)
    {
        ValidateTarget(target);
        Verify(executable, package);
        var backup = target + ".previous";
        var moved = false;
        try
        {
            File.Move(target, backup, true);
            moved = true;
            File.Copy(executable, target);
            // The copy is checked too, so a short write never stays installed.
            Verify(target, package);
            integration.Apply();
        }
        catch
        {
            try { integration.Restore(); }
            finally { if (moved) File.Move(backup, target, true); }
            throw;
        }
        // The update stands once the integration is applied; a backup that cannot be removed yet is left.
        try { File.Delete(backup); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
