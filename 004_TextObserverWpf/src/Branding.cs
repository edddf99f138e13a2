namespace TextObserver.Wpf;

internal static class Branding
{
    /// <summary>Folder under %AppData% (logs); the app's file log (App.xaml.cs) and firewall rule name use the same name.</summary>
    public const string AppFolderName = "TextObserver";
}
