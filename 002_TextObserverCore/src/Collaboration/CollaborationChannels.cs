namespace TextObserver.Core.Collaboration;

/// <summary>
/// Channel keys of the shared states (BroadcastStateAsync / StateReceived, SessionSnapshot.StateByChannel).
/// The app also names this class AnalysisCollaborationHost and MessageTypes; KindWordFilter and Merge are the
/// word-filter and concordance channels under those names.
/// </summary>
public static class CollaborationChannels
{
    public const string Marquage = nameof(Marquage);
    public const string Concordance = nameof(Concordance);
    public const string WordFilter = nameof(WordFilter);
    public const string KindWordFilter = WordFilter;
    public const string Merge = Concordance;
}
