using System.Xml.Linq;

namespace TextObserver.Core;

/// <summary>
/// Propriétés d'annotation historiques de TXM (<c>word</c>, <c>pos</c>, <c>lemme</c>) et parsing des
/// formes composées de telles propriétés.
/// </summary>
public static class TaggedProperty
{
    public const string Word = "word";
    public const string Pos = "pos";
    public const string Lemma = "lemme";
    /// <summary>Lemme inconnu des lexiques de TreeTagger.</summary>
    public const string UnknownLemma = "unknown";
    public const string UndefinedLemma = "__UNDEF__";
    /// <summary>Propriété des tables quand aucune n'est précisée.</summary>
    public const string DefaultProperty = Word;
    /// <summary>No tag property (untagged corpus); parsed as the plain word form.</summary>
    public const string None = "none";
    /// <summary>Propriété dont les valeurs gardent leur casse (étiquettes morphosyntaxiques).</summary>
    public const string Flags = Pos;

    /// <summary>Propriétés reconnues par l'application (dans l'ordre d'affichage).</summary>
    public static readonly IReadOnlyList<string> All = [Lemma, Pos, Word];

    /// <summary>Options proposées à l'utilisateur (dans l'ordre d'affichage).</summary>
    public static readonly IReadOnlyList<string> Choices = [Word, Pos, Lemma, TextHelpStrings.Global.all];

    /// <summary>Découpe une forme composée (<c>lemme_pos</c>, <c>word+pos</c>…) en propriétés reconnues.</summary>
    public static IReadOnlyList<string> Parse(string? pAttribute)
    {
        if (string.IsNullOrWhiteSpace(pAttribute))
            return [Word];
        // A set is used so repeated or differently cased tokens count once.
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tokenArray = pAttribute.Split(['_', '+', ',', ' '], StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < tokenArray.Length; i++)
        {
            var token = tokenArray[i];
            tokens.Add(Normalize(token));
        }
        // The result follows the order of All (lemma, pos, word), not the input order, and unknown
        // tokens are dropped.
        var matches = All.Where(tokens.Contains).ToList();
        // Input with no recognised token falls back to the plain word form.
        return matches.Count > 0 ? matches : [Word];
    }

    /// <summary>Nom canonique d'une forme (<c>lemme_pos</c>) d'après ses propriétés.</summary>
    public static string NameOf(IReadOnlyList<string> properties)
    {
        return string.Join('_', properties);
    }

    public static bool NeedsAnnotations(string? pAttribute)
    {
        var properties = Parse(pAttribute);
        // Parse never returns an empty list, so properties[0] is always available.
        return properties.Count > 1 || properties[0] != Word;
    }

    /// <summary>Clé d'un <c>&lt;w></c> pour une forme (ex. <c>verser_VER</c>) ; null si vide.</summary>
    public static string? KeyOf(XElement w, IReadOnlyList<string> properties, bool lowercase)
    {
        if (properties.Count == 1)
            return ValueOf(w, properties[0], lowercase);
        var parts = new string[properties.Count];
        for (var i = 0; i < properties.Count; i++)
            parts[i] = ValueOf(w, properties[i], lowercase) ?? string.Empty;
        // Missing parts stay as empty slots so positions keep their meaning, e.g. "_VER" when the
        // lemma is absent.
        return parts.All(string.IsNullOrEmpty) ? null : string.Join('_', parts);
    }

    private static string? ValueOf(XElement w, string property, bool lowercase)
    {
        var value = (property switch
        {
            Pos => w.Attribute(Pos)?.Value,
            Lemma => LemmaOf(w),
            _ => w.Value,
        })?.Trim();
        if (string.IsNullOrEmpty(value))
            return null;
        // Part-of-speech tags keep their case even when lowercasing is asked.
        return lowercase && property != Pos ? value.ToLowerInvariant() : value;
    }

    /// <summary>Lemme porté par un <c>&lt;w></c> (attribut <c>lemme</c>, à défaut <c>lemma</c>).</summary>
    private static string? LemmaOf(XElement w)
    {
        var attribute = w.Attribute(Lemma) ?? w.Attribute("lemma");
        // A missing or blank lemma gives a placeholder text instead of null, so the lemma part of
        // a key is never dropped.
        return attribute == null ? TextHelpStrings.Global.nullValue : (string.IsNullOrWhiteSpace(attribute.Value) ? TextHelpStrings.Global.emptyValue : attribute.Value);
    }

    private static string Normalize(string token) => token.Trim().ToLowerInvariant() switch
    {
        "form" or "forme" or "mot" => Word,
        "lem" or "lemma" or "lemme" => Lemma,
        "pos" or "cat" or "catégorie" or "categorie" => Pos,
        "word" => Word,
        { } lowerToken => lowerToken,
    };
}
