/*
 * Reads per-attribute lexicons and frequency tables from a corpus's home directory and answers
 * frequency and size queries over them. LoadLexicon caches each parsed lexicon per corpus and
 * attribute for the life of the service instance, so GetFrequencies reuses one file read across
 * calls. The lexicon file is split into forms at NUL bytes and paired by position with integers
 * from the frequency file, so a form's list index is its id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TextObserver.Core.Cwb;

public sealed record CwbLexiconEntry(int Id, string Form, int Frequency);

public sealed class CwbLexiconService
{
    /// <summary>
    /// Keys compare case-insensitively, so corpus ids or attribute names that differ only in case
    /// share one cached lexicon.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<CwbLexiconEntry>> _cache = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<CwbLexiconEntry> LoadLexicon(CwbRegistryEntry entry, string runRoot, string pAttribute)
    {
        string key = entry.CorpusId + "|" + pAttribute;
        // A load that throws is not stored, so a later call retries; under concurrent first calls
        // the loader may run more than once, with one result kept.
        return _cache.GetOrAdd(key, _ => LoadLexiconCore(entry, runRoot, pAttribute));
    }

    public int GetCorpusSize(CwbRegistryEntry entry, string runRoot)
    {
        string homePath = entry.ResolveHomePath(runRoot);
        string lexiconPath = Path.Combine(homePath, "word.frequency");
        if (!File.Exists(lexiconPath))
        {
            // When the word frequency file is absent, this falls back to the first registered
            // p-attribute. With none registered, it returns 0.
            string? firstPAttribute = entry.PAttributes.FirstOrDefault();
            if (firstPAttribute is null)
            {
                return 0;
            }

            lexiconPath = Path.Combine(homePath, firstPAttribute + ".frequency");
        }

        if (!File.Exists(lexiconPath))
        {
            return 0;
        }

        // The size is taken as the sum of all per-form counts in the frequency file, since every
        // token of the attribute is counted exactly once there.
        return (int)CwbRegistryParser.ReadInt32File(lexiconPath).Sum(frequency => (long)frequency);
    }

    public Dictionary<string, int> GetFrequencies(
        CwbRegistryEntry entry,
        string runRoot,
        IReadOnlyList<string> tokens,
        string pAttribute = "word")
    {
        IReadOnlyList<CwbLexiconEntry> lexicon = LoadLexicon(entry, runRoot, pAttribute);
        Dictionary<string, int> result = new(StringComparer.OrdinalIgnoreCase);
        // Blank tokens are dropped and case variants collapse into one requested entry; for
        // example, "The" and "the" count once.
        HashSet<string> requested = tokens
            .Where(token => !string.IsNullOrWhiteSpace(token))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (CwbLexiconEntry item in lexicon)
        {
            if (!requested.Contains(item.Form))
            {
                continue;
            }

            // If the lexicon holds several forms that differ only in case, the last one read
            // overwrites the earlier count under the shared key.
            result[item.Form] = item.Frequency;
        }

        // Every requested token appears in the result, and tokens absent from the lexicon map to
        // 0.
        foreach (string token in requested)
        {
            if (!result.ContainsKey(token))
            {
                result[token] = 0;
            }
        }

        return result;
    }

    private static IReadOnlyList<CwbLexiconEntry> LoadLexiconCore(CwbRegistryEntry entry, string runRoot, string pAttribute)
    {
        string homePath = entry.ResolveHomePath(runRoot);
        string lexiconPath = Path.Combine(homePath, pAttribute + ".lexicon");
        string frequencyPath = Path.Combine(homePath, pAttribute + ".frequency");

        if (!File.Exists(lexiconPath))
        {
            throw new FileNotFoundException(
                "Lexicon file not found for p-attribute '" + pAttribute + "'.",
                lexiconPath);
        }

        if (!File.Exists(frequencyPath))
        {
            throw new FileNotFoundException(
                "Frequency file not found for p-attribute '" + pAttribute + "'.",
                frequencyPath);
        }

        int[] frequencies = CwbRegistryParser.ReadInt32File(frequencyPath);
        List<string> forms = ReadLexiconForms(lexiconPath);
        // If the two files differ in length, surplus forms or counts are dropped, so each id stays
        // aligned with both arrays.
        int count = Math.Min(frequencies.Length, forms.Count);
        List<CwbLexiconEntry> items = new(count);

        for (int index = 0; index < count; index++)
        {
            items.Add(new CwbLexiconEntry(index, forms[index], frequencies[index]));
        }

        return items;
    }

    private static List<string> ReadLexiconForms(string lexiconPath)
    {
        byte[] bytes = File.ReadAllBytes(lexiconPath);
        List<string> forms = new();
        int start = 0;

        // Each NUL byte ends one form. For the input a, NUL, NUL, b, c the result is "a", "",
        // "bc": the empty form keeps later ids aligned, and the unterminated tail is still added.
        for (int index = 0; index < bytes.Length; index++)
        {
            if (bytes[index] != 0)
            {
                continue;
            }

            if (index > start)
            {
                forms.Add(Encoding.UTF8.GetString(bytes, start, index - start));
            }
            else
            {
                forms.Add(string.Empty);
            }

            start = index + 1;
        }

        if (start < bytes.Length)
        {
            forms.Add(Encoding.UTF8.GetString(bytes, start, bytes.Length - start));
        }

        return forms;
    }
}
