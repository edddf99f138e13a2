/*
 * Two modes of operation: Offline (value 0) and Online (value 1).
 */
namespace TextObserver.Core.Auth;

public enum AppMode
{
    Offline,
    Online
}
