// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core.Infrastructure;

public sealed class LocalizationCatalog
{
    public static LocalizationCatalog Current { get; } = new();

    public string S9010() => nameof(S9010);
    public string S9011() => nameof(S9011);
    public string S9012() => nameof(S9012);
    public string S9013() => nameof(S9013);
    public string S9014() => nameof(S9014);
    public string S9015() => nameof(S9015);
    public string S9016() => nameof(S9016);
    public string S9017() => nameof(S9017);
    public string S9018() => nameof(S9018);
    public string S9019() => nameof(S9019);
    public string S9020() => nameof(S9020);
    public string S9021() => nameof(S9021);
    public string S9022() => nameof(S9022);
    public string S9023() => nameof(S9023);
}
