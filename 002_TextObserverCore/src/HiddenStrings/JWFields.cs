// Holder for strings the code hides; values are placeholders (member names), by design.
namespace d;

public static class JW
{
    public static readonly string doc = nameof(doc);
    public static readonly string dop = nameof(dop);
    public static readonly string doq = nameof(doq);
    public static readonly string dps = nameof(dps);
    public static readonly string dpt = nameof(dpt);
    public static readonly string dpv = nameof(dpv);
    public static readonly string dpw = nameof(dpw);
    public static readonly string dpx = nameof(dpx);
    public static readonly string dpy = nameof(dpy);
    public static readonly string dpz = nameof(dpz);
}
