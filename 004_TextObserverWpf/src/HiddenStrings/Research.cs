// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Wpf;

public static class Research
{
    public static class Text
    {
        public static string Value(string key) => key;
    }
}
