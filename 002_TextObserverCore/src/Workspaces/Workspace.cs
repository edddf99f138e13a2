namespace TextObserver.Core.Workspaces;

public sealed partial class Workspace
{
    public const string SchemaVersion = "1";
    public const string DefaultName = "Workspace";
    public const string TablesFolder = "tables";
    public const string ExportsFolder = "exports";
    public const string CleanedFolder = "cleaned";
}
