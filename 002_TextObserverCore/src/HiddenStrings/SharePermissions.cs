// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core.Auth;

public static class SharePermissions
{
    public static string Public() => nameof(Public);
}
