namespace Qs.Localization;

/// <summary>Text keys that code names, so that a misspelt key fails the build.</summary>
public static class UiResources
{
    public const string ChooseUploadProject = nameof(ChooseUploadProject), ChooseUploadDestination = nameof(ChooseUploadDestination);
}
