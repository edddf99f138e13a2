// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class AppInfo
{
    public static readonly string ProductCoreFolder = nameof(ProductCoreFolder);
    public static readonly string ProductSrcFolder = nameof(ProductSrcFolder);
}
