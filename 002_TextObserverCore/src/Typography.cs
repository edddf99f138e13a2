namespace TextObserver.Core;

/// <summary>Font shared by the views that display corpus text.</summary>
public static class Typography
{
    public const string CorpusFontFamily = "Aptos, Segoe UI";
}
