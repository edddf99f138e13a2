// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core.Auth;

public static class TestCredentials
{
    public static string AdminDisplayName() => nameof(AdminDisplayName);
    public static string AdminUsername() => nameof(AdminUsername);
}
