// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core.Auth;

public static class FriendStatuses
{
    public static string Accepted() => nameof(Accepted);
    public static string Pending() => nameof(Pending);
}
