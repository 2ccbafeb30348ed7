using Qs.Installer.Core;

namespace Bravebex.Desktop;

/// <summary>What the client hands its updater as JSON beside the downloaded executable.</summary>
internal sealed record DesktopUpdatePlan(string Target, int ParentId, long ParentStartedUtcTicks, ClientPackage Package, string Culture, string[] RestartArguments);
