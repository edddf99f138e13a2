/*
 * Immutable row pairing a word with its Total, K, Specif and Sign values.
 */
using System.Globalization;

namespace TextObserver.Wpf;

public record class PartSpecifRow(string Word, int Total, int K, double Specif, string Sign)
{
    /// <summary>
    /// Invariant culture keeps a period as the decimal separator in any locale.
    /// </summary>
    public string SpecifStr { get => Specif.ToString(CultureInfo.InvariantCulture); }
};
