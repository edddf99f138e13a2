/*
 * Immutable row giving one partition's K, Specif and Sign values.
 */
using System.Globalization;

namespace TextObserver.Wpf;

public record class WordSpecifRow(string Partition, int K, double Specif, string Sign)
{
    /// <summary>
    /// Formats Specif without locale effects, so 1.5 never becomes 1,5.
    /// </summary>
    public string SpecifStr { get => Specif.ToString(CultureInfo.InvariantCulture); }
};
