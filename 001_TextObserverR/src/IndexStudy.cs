using System.Text.Json;

namespace TextObserver.R;

public static class Enumerations
{
    /// <summary>The unit whose values form the columns of an index study's tables.</summary>
    public enum Form { Parts, Titles }
}

public static class IndexStudy
{
    public sealed record IndexStudyRequest(string CorpusPath, string OutputDir, bool SplitPartition, Enumerations.Form Form,
        bool SortAlphabetically, bool Reverse, string? CorpusId, bool ExcludePunctuation, bool Parallel, Action<string>? OnProgress)
    {
        /// <summary>The request as the JSON text handed to <see cref="RBridge.BuildFullIndexStudy"/>.</summary>
        public string ToDescriptor() => JsonSerializer.Serialize(new { CorpusPath, OutputDir, SplitPartition, Form = Form.ToString(),
            SortAlphabetically, Reverse, CorpusId, ExcludePunctuation, Parallel });
    }
}
