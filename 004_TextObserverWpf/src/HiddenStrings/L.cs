// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Wpf.Updates;

public static class L
{
    public static readonly string Close = nameof(Close);
    public static readonly string ReleaseNotesHeader = nameof(ReleaseNotesHeader);
    public static readonly string UpdateAutoCheck = nameof(UpdateAutoCheck);
    public static readonly string UpdateAutoCheckTip = nameof(UpdateAutoCheckTip);
    public static readonly string UpdateAutoDownload = nameof(UpdateAutoDownload);
    public static readonly string UpdateAutoDownloadTip = nameof(UpdateAutoDownloadTip);
    public static string UpdateAvailableHeader(params object?[] values) => nameof(UpdateAvailableHeader) + " " + string.Join(" ", values);
    public static readonly string UpdateCheckNow = nameof(UpdateCheckNow);
    public static readonly string UpdateChecking = nameof(UpdateChecking);
    public static readonly string UpdateCheckingButton = nameof(UpdateCheckingButton);
    public static readonly string UpdateCheckingHeader = nameof(UpdateCheckingHeader);
    public static readonly string UpdateClose = nameof(UpdateClose);
    public static readonly string UpdateCurrentVersionPrefix = nameof(UpdateCurrentVersionPrefix);
    public static readonly string UpdateDownload = nameof(UpdateDownload);
    public static string UpdateDownloadProgress(params object?[] values) => nameof(UpdateDownloadProgress) + " " + string.Join(" ", values);
    public static readonly string UpdateDownloadStayHint = nameof(UpdateDownloadStayHint);
    public static readonly string UpdateDownloading = nameof(UpdateDownloading);
    public static string UpdateDownloadingHeader(params object?[] values) => nameof(UpdateDownloadingHeader) + " " + string.Join(" ", values);
    public static readonly string UpdateInstallFailed = nameof(UpdateInstallFailed);
    public static readonly string UpdateInstallRestart = nameof(UpdateInstallRestart);
    public static string UpdateLastChecked(params object?[] values) => nameof(UpdateLastChecked) + " " + string.Join(" ", values);
    public static readonly string UpdateNeverChecked = nameof(UpdateNeverChecked);
    public static string UpdateReadyHeader(params object?[] values) => nameof(UpdateReadyHeader) + " " + string.Join(" ", values);
    public static readonly string UpdateReadyHint = nameof(UpdateReadyHint);
    public static readonly string UpdateSettingsHeader = nameof(UpdateSettingsHeader);
    public static readonly string UpdateSkipThisVersion = nameof(UpdateSkipThisVersion);
    public static readonly string UpdateThenInstallHint = nameof(UpdateThenInstallHint);
    public static readonly string UpdateUpToDate = nameof(UpdateUpToDate);
    public static readonly string UpdateWindowTitle = nameof(UpdateWindowTitle);
}
