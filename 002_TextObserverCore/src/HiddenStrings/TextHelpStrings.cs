// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class TextHelpStrings
{


    public static class Aide
    {
        public static readonly string PTITE = nameof(PTITE);
        public static readonly string aCN = nameof(aCN);
        public static readonly string aDZ = nameof(aDZ);
        public static readonly string aEa = nameof(aEa);
        public static readonly string abs = nameof(abs);
        public static readonly string acG = nameof(acG);
        public static readonly string ampermanence = nameof(ampermanence);
    }

    public static class Global
    {
        public static readonly string all = nameof(all);
        public static readonly string coma = nameof(coma);
        public static readonly string emptyValue = nameof(emptyValue);
        public static readonly string lineBreak = nameof(lineBreak);
        public static readonly string nullValue = nameof(nullValue);
        public static readonly string semiColon = nameof(semiColon);
        public static readonly string tab = nameof(tab);
    }
}
