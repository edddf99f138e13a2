// Holder for strings the code hides; values are placeholders (member names), by design.
namespace Strings;

public static class StringTable
{
    public static string CachedText1187() => nameof(CachedText1187);
    public static string CachedText1188() => nameof(CachedText1188);
    public static string CachedText1189() => nameof(CachedText1189);
    public static string CachedText1190() => nameof(CachedText1190);
    public static string CachedText1191() => nameof(CachedText1191);
    public static string CachedText1192() => nameof(CachedText1192);
    public static string CachedText1193() => nameof(CachedText1193);
    public static string CachedText1194() => nameof(CachedText1194);
    public static string CachedText1195() => nameof(CachedText1195);
    public static string CommentPrefix() => nameof(CommentPrefix);
    public static string GetString983() => nameof(GetString983);
}
