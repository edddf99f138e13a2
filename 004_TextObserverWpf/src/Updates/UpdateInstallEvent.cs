// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Wpf.Updates;

/// <summary>Event names sent with <see cref="UpdateService.ReportAsync"/>.</summary>
public static class UpdateInstallEvent
{
    public const string Succeeded = nameof(Succeeded);
}
