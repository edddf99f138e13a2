namespace TextObserver.Core.TreeCloud;

/// <summary>Values for <see cref="TreeCloudRequest.Language"/>; null lets the service pick its default list.</summary>
public static class TreeCloudStopwordLanguages
{
    public const string? Automatic = null;
    public const string English = "English";
    public const string French = "French";
    public const string Italian = "Italian";
    public const string Spanish = "Spanish";
    public const string Portuguese = "Portuguese";
}
