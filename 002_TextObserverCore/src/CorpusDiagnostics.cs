using System.IO;
using System.Text;

namespace TextObserver.Core;

/// <summary>
/// Diagnóstico pedido por el usuario cuando un corpus no se alcanza ningún resultado.
/// <para>
/// La idea es simple y resume toda la herramienta: un análisis devuelve cero cuando no hay <i>nada que medir</i>,
/// y la causa solía ser una confusión de formato(XML entregado como TXT, un TXT sin particiones,
/// un XML al que se le ha pedido una partición por atributo que no existe...).
/// El diagnóstico resuelve esto con el mismo progreso que ya se emitía al importar:
/// formato detectado y particiones encontradas con su tamaño.
/// </para>
/// </summary>
public static class CorpusDiagnostics
{
    /// <param name="inputPath">Archivo a diagnosticar.</param>
    /// <param name="partitionAttribute">Atributo de partición con el que se importará (vacío para usar el del corpus).</param>
    public static string Describe(string? inputPath, string? partitionAttribute, bool fr)
    {
        var sb = new StringBuilder();
        // Every message is given in both languages and only the one chosen by 'fr' is written.
        void Line(string textoFrances, string textoEspagnol) => sb.AppendLine(fr ? textoFrances : textoEspagnol);

        Line("=== Diagnostic corpus ===", "=== Diagnóstico de corpus ===");
        Line("Ce diagnostic ne modifie pas le corpus.", "Este diagnóstico no modifica el corpus.");

        // Each failed check writes its reason and returns at once, so the report ends at the first
        // cause found.
        if (string.IsNullOrWhiteSpace(inputPath))
        {
            Line("Aucun corpus n'est chargé : sélectionnez d'abord un fichier.", "No hay ningún corpus cargado: seleccione primero un archivo.");
            return sb.ToString();
        }

        Line("Fichier : " + inputPath, "Archivo: " + inputPath);

        FileInfo info;
        // The FileInfo constructor can throw on a malformed path, which is reported here instead
        // of escaping.
        try { info = new FileInfo(inputPath); }
        catch (Exception e) { Line("✖ Fichier inaccessible : " + e.Message, "✖ Archivo inaccesible: " + e.Message); return sb.ToString(); }
        if (!info.Exists)
        {
            Line("✖ Le fichier n'existe pas (ou son swift:// n'est plus joignable).", "✖ El archivo no existe (o su swift:// ya no es alcanzable).");
            return sb.ToString();
        }

        Line($"• Taille : {info.Length:N0} octets", $"• Tamaño: {info.Length:N0} octets");
        // An empty file is caught before format detection, which would otherwise find nothing to
        // recognise.
        if (info.Length == 0)
        {
            Line("✖ Le fichier est VIDE : il n'y a aucun texte à analyser.", "✖ El archivo está VACÍO: no tiene ningún texto que analizar.");
            return sb.ToString();
        }

        CorpusFormat format;
        try { format = CorpusFormatDetector.Detect(inputPath); }
        catch (Exception e) { Line("✖ Format illisible : " + e.Message, "✖ Formato ilegible: " + e.Message); return sb.ToString(); }
        Line($"• Format détecté : {format}", $"• Formato detectado: {format}");

        // A null attribute is shown as the default; an empty string is shown as it is, not as the
        // default.
        Line("• Attribut de partition : " + (partitionAttribute ?? "text (valeur par défaut, auto-détection für ALCESTE)"),
             "• Atributo de partición: " + (partitionAttribute ?? "text (valor por defecto, autodetección para ALCESTE)"));

        IReadOnlyList<CorpusSegmentReader.CorpusSegment> segments;
        try { segments = CorpusSegmentReader.Read(inputPath, partitionAttribute); }
        catch (Exception e) { Line("✖ Particiones illisibles : " + e.Message, "✖ Particiones ilegibles: " + e.Message); return sb.ToString(); }

        Line($"• Partitions lues : {segments.Count}", $"• Particiones leídas: {segments.Count}");
        if (segments.Count == 0)
        {
            Line("✖ Aucune partition : il n'y a rien à importer (balises ou attribut absents du fichier).", "✖ Ninguna partición: no hay nada que importar (no hay etiquetas o atributo en el archivo).");
            return sb.ToString();
        }

        // Several segments may share one partition value, so the distinct count can be lower than
        // the segments read.
        var distinct = segments.Select(s => s.Partition).Distinct().ToList();
        // This sums characters, not words, despite the variable name; the line below reports it as
        // characters.
        var words = segments.Sum(s => (long)s.Text.Length);
        // Splitting with an empty separator array breaks on any whitespace, and dropping empty
        // entries makes a blank segment count 0.
        var tokens = segments.Sum(s => (long)s.Text.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries).Length);

        Line($"• Partitions distinctes : {distinct.Count}", $"• Particiones distintas: {distinct.Count}");
        // At most twelve sample values are listed; an ellipsis marks that more exist.
        Line("  ex. : " + string.Join(", ", distinct.Take(12)) + (distinct.Count > 12 ? ", …" : ""),
             "  ex. : " + string.Join(", ", distinct.Take(12)) + (distinct.Count > 12 ? ", …" : ""));

        Line($"• Texte total : {words:N0} caractères",       $"• Texto total: {words:N0} caracteres");
        Line($"• Tokens estimés : {tokens:N0}",               $"• Tokens estimados: {tokens:N0}");

        // An all-empty corpus is reported before the partition count, since fewer than three
        // partitions matters only once there is text.
        if (tokens == 0)
            Line("✖ Les partitions sont VIDES : le corpus n'a aucun texte utilisable.", "✖ Las particiones están VACÍAS: el corpus no tiene texto utilizable.");
        else if (distinct.Count < 3)
            Line("✖ Moins de 3 partitions d'analyse : il en faut au moins trois (le type⇄1 part ne sert à rien).", "✖ Menos de 3 particiones de análisis: hay que tener al menos tres (el tipo⇄1 parte no sirve de nada).");
        else
            Line("✔ Le corpus paraît correct : formate tri-partie?", "✔ El corpus parece correcto: ¿formato tri-partito?");

        return sb.ToString();
    }
}
