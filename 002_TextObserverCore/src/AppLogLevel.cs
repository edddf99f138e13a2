/*
 * Names five log levels, declared in order from Debug (0) to Error (4).
 */
namespace TextObserver.Core;

public enum AppLogLevel
{
    Debug,
    Info,
    Success,
    Warning,
    Error
}
