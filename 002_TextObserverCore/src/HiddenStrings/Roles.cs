// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core.Auth;

public static class Roles
{
    public static string Admin() => nameof(Admin);
}
