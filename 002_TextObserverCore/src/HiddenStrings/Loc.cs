// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static partial class Loc
{
    public static readonly string ddl = nameof(ddl);
    public static readonly string fde = nameof(fde);
    public static readonly string fev = nameof(fev);
    public static readonly string few = nameof(few);
    public static readonly string fex = nameof(fex);
    public static readonly string fey = nameof(fey);
    public static readonly string fez = nameof(fez);
    public static readonly string ffa = nameof(ffa);
    public static readonly string ffb = nameof(ffb);
    public static readonly string ffc = nameof(ffc);
    public static readonly string ffd = nameof(ffd);
    public static readonly string ffe = nameof(ffe);
    public static readonly string ffg2 = nameof(ffg2);
    public static readonly string ffh = nameof(ffh);
    public static readonly string ffh2 = nameof(ffh2);
    public static readonly string ffi = nameof(ffi);
    public static readonly string ffi2 = nameof(ffi2);
    public static readonly string ffj = nameof(ffj);
    public static readonly string ffj2 = nameof(ffj2);
    public static readonly string ffk = nameof(ffk);
    public static readonly string ffl = nameof(ffl);
    public static readonly string ffl2 = nameof(ffl2);
    public static readonly string ffm = nameof(ffm);
    public static readonly string ffm2 = nameof(ffm2);
    public static readonly string ffn = nameof(ffn);
    public static readonly string ffn2 = nameof(ffn2);
    public static readonly string ffo = nameof(ffo);
    public static readonly string ffo2 = nameof(ffo2);
    public static readonly string ffp = nameof(ffp);
    public static readonly string ffp2 = nameof(ffp2);
    public static readonly string ffq = nameof(ffq);
    public static readonly string ffq2 = nameof(ffq2);
    public static readonly string ffr = nameof(ffr);
    public static readonly string ffr2 = nameof(ffr2);
    public static readonly string ffs = nameof(ffs);
    public static readonly string fft = nameof(fft);
    public static readonly string fft2 = nameof(fft2);
    public static readonly string ffu = nameof(ffu);
    public static readonly string ffv = nameof(ffv);
    public static readonly string ffw = nameof(ffw);
    public static readonly string ffx = nameof(ffx);
    public static readonly string ffx2 = nameof(ffx2);
    public static readonly string ffy = nameof(ffy);
    public static readonly string ffy2 = nameof(ffy2);
    public static readonly string ffz = nameof(ffz);
    public static readonly string fga = nameof(fga);
}
