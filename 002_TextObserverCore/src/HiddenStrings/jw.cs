// Holder for strings the code hides; values are placeholders (member names), by design.
namespace d;

public static class jw
{
    public static string dfw() => nameof(dfw);
    public static string dgz() => nameof(dgz);
    public static string djg() => nameof(djg);
    public static string dlw() => nameof(dlw);
    public static string dmh() => nameof(dmh);
    public static string dpo() => nameof(dpo);
    public static string edr() => nameof(edr);
    public static string eux() => nameof(eux);
    public static string euy() => nameof(euy);
    public static string euz() => nameof(euz);
    public static string eva() => nameof(eva);
    public static string evb() => nameof(evb);
    public static string evc() => nameof(evc);
    public static string ezq(string encoded) => encoded;
    public static string ffe() => nameof(ffe);
    public static string flr() => nameof(flr);
    public static string fls() => nameof(fls);
    public static string flt() => nameof(flt);
    public static string flu() => nameof(flu);
    public static string flv() => nameof(flv);
    public static string flw() => nameof(flw);
    public static string flx() => nameof(flx);
    public static string fly() => nameof(fly);
    public static string flz() => nameof(flz);
    public static string fma() => nameof(fma);
}
