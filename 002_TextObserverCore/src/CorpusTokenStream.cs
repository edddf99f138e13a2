/*
 * Turns a corpus file or folder into one flat token list divided into named segments, optionally
 * with a part-of-speech tag and lemma per token. Load returns a cached stream when the path,
 * sizes, write times and partition attribute are unchanged; otherwise Build reads annotated rows
 * if any and falls back to splitting segment text with a word regex. Segments are stored only by
 * their starting token indexes, and SegmentIndexOf, SegmentRange and PartitionOf derive everything
 * else from them. GetWindow and the pattern adapter build on those queries.
 */
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using readOnly = raltavel.core.StringEnum.ReadOnlyString;
namespace TextObserver.Core;

/// <summary>
/// Word tokens of a corpus, split into named segments, with optional part-of-speech
/// and lemma tags.
/// </summary>
public sealed class CorpusTokenStream
{
    /// <summary>
    /// Single-entry cache shared by all callers: loading a different key replaces the earlier
    /// stream. Reads and writes take CacheLock.
    /// </summary>
    private static string? s_cacheKey;
    private static CorpusTokenStream? s_cached;
    internal static readonly Regex WordTokenPattern = new(readOnly.unicodeLetterRun(), RegexOptions.Compiled);
    private static readonly object CacheLock = new();

    private readonly IReadOnlyList<string> _tokens;
    private readonly string[]? _tokenPos;
    private readonly string[]? _tokenLemma;
    /// <summary>
    /// Start token index of each segment, in order, parallel to _segmentName_. The first start is 0
    /// and an empty segment repeats the next start.
    /// </summary>
    private readonly List<int> _segmentStart_ = new();
    private readonly List<string> _segmentName_ = new();

    private CorpusTokenStream(List<string> tokens, string[]? pos = null, string[]? lemma = null)
    {
        _tokens = tokens;
        _tokenPos = pos;
        _tokenLemma = lemma;
    }

    public IReadOnlyList<string> Tokens => _tokens;

    /// <summary>Part-of-speech tag of a token; null when the stream carries no tags.</summary>
    public string? PosOf(int index)
        => (uint)index < (uint)(_tokenPos?.Length ?? 0) ? _tokenPos![index] : null;

    /// <summary>Lemma (canonical form) of a token; null when the stream carries no lemmas.</summary>
    public string? LemmaOf(int index)
        => (uint)index < (uint)(_tokenLemma?.Length ?? 0) ? _tokenLemma![index] : null;

    /// <summary>The stream as a value a corpus pattern matches against.</summary>
    public TextObserver.Core.Patterns.IPatternTokenSource AsPatternSource()
        => new TokenStreamPatternSource(this);

    public IReadOnlyList<string> SegmentNames => _segmentName_;
    /// <summary>
    /// A single segment counts as unpartitioned, so PartitionOf returns an empty string for it.
    /// </summary>
    public bool HasPartitions => _segmentName_.Count > 1;
    public bool IsTagged => _tokenPos is not null || _tokenLemma is not null;

    private static string CacheKeyFor(string path, string? partitionAttribute)
    {
        // For a folder the key combines full path, file count, total bytes and newest write time,
        // so adding, removing, resizing or rewriting a corpus file changes the key.
        if (Directory.Exists(path))
        {
            string[] files = CorpusSegmentReader.ListFolderCorpusFiles(path);
            long bytes = 0;
            long newestTicks = 0;
            foreach (string file in files)
            {
                FileInfo info = new(file);
                bytes += info.Length;
                newestTicks = Math.Max(newestTicks, info.LastWriteTimeUtc.Ticks);
            }
            return $"{Path.GetFullPath(path)}{readOnly.folderKeySeparator()}{files.Length}|{bytes}|{newestTicks}|{partitionAttribute ?? readOnly.self()}";
        }
        FileInfo single = new(path);
        // For a single file, its full name, length and last write time form the key.
        return $"{single.FullName}|{single.Length}|{single.LastWriteTimeUtc.Ticks}|{partitionAttribute ?? readOnly.self()}";
    }

    public static void InvalidateCache()
    {
        lock (CacheLock)
        {
            s_cacheKey = null;
            s_cached = null;
        }
    }

    public static CorpusTokenStream Load(string path, string? partitionAttribute = null)
    {
        string? key = null;
        try
        {
            // Computing the key touches the file system; an IOException here leaves key null, so
            // the stream is built but not cached.
            key = CacheKeyFor(path, partitionAttribute);
            lock (CacheLock)
            {
                // Lookup and store take the lock separately, so two threads missing together both
                // build, and the later store wins.
                if (s_cacheKey == key && s_cached is not null)
                {
                    return s_cached;
                }
            }
        }
        catch (IOException)
        {
            // Fall through to the uncached path — the underlying read will surface the
            // real reason in its exception message.
        }
        CorpusTokenStream fresh = Build(path, partitionAttribute);
        if (key is not null)
        {
            lock (CacheLock)
            {
                s_cacheKey = key;
                s_cached = fresh;
            }
        }
        return fresh;
    }

    private static CorpusTokenStream Build(string segmentedPath, string? partitionAttribute = null)
    {
        // Annotated rows win; otherwise the plain segments are split into word tokens.
        IReadOnlyList<CorpusSegmentReader.AnnotatedSegment> annotated
            = CorpusSegmentReader.ReadAnnotated(segmentedPath, partitionAttribute);
        // Annotated segments take priority; plain text is tokenized only when none are returned.
        if (annotated is { Count: > 0 })
        {
            return FromAnnotated(annotated);
        }
        IReadOnlyList<CorpusSegmentReader.CorpusSegment> segments = CorpusSegmentReader.Read(segmentedPath, partitionAttribute);
        List<string> tokens = new();
        CorpusTokenStream stream = new(tokens);
        foreach (CorpusSegmentReader.CorpusSegment segment in segments)
        {
            // The start is recorded before adding tokens, so a segment yielding no words gets the
            // same start as the next one.
            stream._segmentStart_.Add(tokens.Count);
            stream._segmentName_.Add(segment.Partition);
            foreach (Match match in WordTokenPattern.Matches(segment.Text))
            {
                tokens.Add(match.Value);
            }
        }
        return stream;
    }

    private static CorpusTokenStream FromAnnotated(IReadOnlyList<CorpusSegmentReader.AnnotatedSegment> segments)
    {
        // Tag arrays are sized up front to the total token count; each token's tags go at the
        // index its word is about to take.
        int count = segments.Sum(s => s.Tokens.Count);
        List<string> tokens = new(count);
        string[] pos = new string[count];
        string[] lemma = new string[count];
        CorpusTokenStream stream = new(tokens, pos, lemma);
        foreach (CorpusSegmentReader.AnnotatedSegment segment in segments)
        {
            stream._segmentStart_.Add(tokens.Count);
            stream._segmentName_.Add(segment.Partition);
            foreach (CorpusSegmentReader.AnnotatedToken annotated in segment.Tokens)
            {
                pos[tokens.Count] = annotated.Pos;
                lemma[tokens.Count] = annotated.Lemma;
                tokens.Add(annotated.Word);
            }
        }
        return stream;
    }

    public int SegmentIndexOf(int tokenIndex)
    {
        if (_segmentStart_.Count == 0)
        {
            return 0;
        }
        // Last segment starting at or before tokenIndex.
        int lo = 0, hi = _segmentStart_.Count - 1;
        while (lo < hi)
        {
            // Rounding mid up keeps the search moving when lo and hi are adjacent. With starts [0,
            // 5, 9] and tokenIndex 7: mid 1 gives 5 <= 7 so lo 1, mid 2 gives 9 > 7 so hi 1,
            // result 1. Among equal starts the last is returned; a negative index returns 0.
            int mid = lo + (hi - lo + 1) / 2;
            if (_segmentStart_[mid] <= tokenIndex)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return lo;
    }

    public string PartitionOf(int tokenIndex)
        => HasPartitions && _segmentName_.Count > 0 ? _segmentName_[SegmentIndexOf(tokenIndex)] : string.Empty;

    /// <summary>Token range of one segment; the whole token stream when unsegmented.</summary>
    public (int start, int end) SegmentRange(int segmentIndex)
    {
        if (_segmentStart_.Count == 0)
        {
            return (0, _tokens.Count - 1);
        }
        int start = _segmentStart_[segmentIndex];
        // The end is the next start minus one, so an empty segment has end = start - 1 and an
        // empty unsegmented stream gives (0, -1).
        int end = (segmentIndex + 1 < _segmentStart_.Count ? _segmentStart_[segmentIndex + 1] : _tokens.Count) - 1;
        return (start, end);
    }

    public CorpusTextExcerpt GetWindow(int tokenIndex, int radius = 250)
    {
        if (_tokens.Count == 0)
        {
            return new CorpusTextExcerpt(Array.Empty<string>(), 0, 0, string.Empty);
        }
        // Out-of-range indexes are clamped to the nearest token instead of failing.
        tokenIndex = Math.Clamp(tokenIndex, 0, _tokens.Count - 1);
        (int lo, int hi) = SegmentRange(SegmentIndexOf(tokenIndex));
        // The window is cut to the focus token's segment: radius 250 around token 100 in a segment
        // spanning 0..120 gives tokens 0..120 with FocusOffset 100.
        int start = Math.Max(lo, tokenIndex - radius);
        int end = Math.Min(hi, tokenIndex + radius);
        string[] window = new string[end - start + 1];
        for (int i = 0; i < window.Length; i++)
        {
            window[i] = _tokens[start + i];
        }
        return new CorpusTextExcerpt(window, start, tokenIndex - start, PartitionOf(tokenIndex));
    }

    private sealed class TokenStreamPatternSource : TextObserver.Core.Patterns.IPatternTokenSource
    {
        private readonly CorpusTokenStream _stream;

        public TokenStreamPatternSource(CorpusTokenStream stream) => _stream = stream;

        public int Count => _stream.Tokens.Count;

        /// <summary>
        /// Maps the three known attribute names to word, part of speech and lemma; any other name,
        /// or an index out of range, gives null.
        /// </summary>
        public string? Attribute(int index, string attribute) => attribute switch
        {
            _ when attribute == readOnly.word() => (uint)index < (uint)_stream.Tokens.Count ? _stream.Tokens[index] : null,
            _ when attribute == readOnly.posAttr() => _stream.PosOf(index),
            _ when attribute == readOnly.lemmaAttr() => _stream.LemmaOf(index),
            _ => null,
        };
    }
}
