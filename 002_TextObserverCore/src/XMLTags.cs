namespace TextObserver.Core;

// WIP placeholder: the tagging helper writes the real DoTagging (issue 7).
public static class XMLTags
{
    public static void DoTagging(string taggedFile, string outputFile) => throw new NotImplementedException();
}
