/*
 * Holds the static release-notes data that WhatsNewWindow renders: a version label for its header
 * and an ordered list of titled sections, each with bullet items and an IsNew flag. All texts come
 * from InterfaceTexts accessors and are read once, when the class is first used. Sections flagged
 * IsNew get a highlighted block with a badge in the window. All other sections are shown as a
 * plain heading followed by a list.
 */
namespace TextObserver.Wpf;

/// <summary>Release notes shown by the "what's new" panel, grouped into titled sections.</summary>
internal static class WhatsNew
{
    /// <summary>
    /// Appended to the window's header text. Because it is static readonly, it is evaluated once
    /// per run.
    /// </summary>
    public static readonly string SinceVersion = InterfaceTexts.yg();

    /// <summary>
    /// IsNew defaults to false, so only entries that pass true are highlighted. The order of Items
    /// is the order of the bullets.
    /// </summary>
    public sealed record Section(string Title, IReadOnlyList<string> Items, bool IsNew = false);

    /// <summary>
    /// The window walks this list in order, so its order is the display order. Here only the first
    /// two sections pass IsNew = true.
    /// </summary>
    public static readonly IReadOnlyList<Section> Sections =
    [
        new(InterfaceTexts.yH(), [InterfaceTexts.yh(), InterfaceTexts.yI(), InterfaceTexts.yi(), InterfaceTexts.yJ(), InterfaceTexts.yj()], true),
        new(InterfaceTexts.yK(), [InterfaceTexts.yk(), InterfaceTexts.yL(), InterfaceTexts.yl(), InterfaceTexts.yM(), InterfaceTexts.ym(), InterfaceTexts.yN()], true),
        new(InterfaceTexts.yn(), [InterfaceTexts.yO(), InterfaceTexts.yo(), InterfaceTexts.yP()]),
        new(InterfaceTexts.yp(), [InterfaceTexts.yQ(), InterfaceTexts.yq(), InterfaceTexts.yR(), InterfaceTexts.yr(), InterfaceTexts.yS(), InterfaceTexts.ys(), InterfaceTexts.yT()]),
        new(InterfaceTexts.yt(), [InterfaceTexts.yU()]),
        new(InterfaceTexts.yu(), [InterfaceTexts.yV(), InterfaceTexts.yv(), InterfaceTexts.yW(), InterfaceTexts.yw(), InterfaceTexts.yX(), InterfaceTexts.yx(), InterfaceTexts.yY()]),
        new(InterfaceTexts.yy(), [InterfaceTexts.yZ(), InterfaceTexts.yz(), InterfaceTexts.ZA()]),
        new(InterfaceTexts.Za(), [InterfaceTexts.ZB(), InterfaceTexts.Zb(), InterfaceTexts.ZC()]),
        new(InterfaceTexts.Zc(), [InterfaceTexts.ZD(), InterfaceTexts.Zd(), InterfaceTexts.ZE(), InterfaceTexts.Ze(), InterfaceTexts.ZF()]),
        new(InterfaceTexts.Zf(), [InterfaceTexts.ZG(), InterfaceTexts.Zg(), InterfaceTexts.ZH()]),
        new(InterfaceTexts.Zh(), [InterfaceTexts.ZI(), InterfaceTexts.Zi(), InterfaceTexts.ZJ()]),
        new(InterfaceTexts.Zj(), [InterfaceTexts.ZK(), InterfaceTexts.Zk()]),
        new(InterfaceTexts.ZL(), [InterfaceTexts.Zl(), InterfaceTexts.ZM(), InterfaceTexts.Zm(), InterfaceTexts.ZN(), InterfaceTexts.Zn(), InterfaceTexts.ZO(), InterfaceTexts.Zo()]),
        new(InterfaceTexts.ZP(), [InterfaceTexts.Zp(), InterfaceTexts.ZQ()]),
        new(InterfaceTexts.Zq(), [InterfaceTexts.ZR(), InterfaceTexts.Zr(), InterfaceTexts.ZS()]),
        new(InterfaceTexts.Zs(), [InterfaceTexts.ZT(), InterfaceTexts.Zt(), InterfaceTexts.ZU(), InterfaceTexts.Zu(), InterfaceTexts.ZV()]),
        new(InterfaceTexts.Zv(), [InterfaceTexts.ZW(), InterfaceTexts.Zw()]),
        new(InterfaceTexts.ZX(), [InterfaceTexts.Zx(), InterfaceTexts.ZY()])
    ];
}
