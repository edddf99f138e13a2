using System.ComponentModel;
using TextObserver.Core;

namespace TextObserver.Wpf;

/// <summary>Observable row for the word filter list (French “Filtres de mots”).</summary>
internal sealed class FilterWordRow : INotifyPropertyChanged
{
    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged on every set, even when the value is unchanged.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public int Rank { get; init; }
    public int Total { get; init; }
    /// <summary>
    /// Derived from Signature, so it raises no change event and holds for the row's lifetime, since
    /// Signature is init-only.
    /// </summary>
    public int Length => Signature.Length;
    public string Signature { get; init; } = "";

    /// <summary>Relative width for the drawn frequency bar.</summary>
    public double FreqBarWidth { get; init; }

    /// <summary>Source vocabulary row.</summary>
    internal VocabularyRow? VocabRow { get; init; }
}
