using TextObserver.Core;

namespace TextObserver.Wpf;

/// <summary>Runs an R call off the UI thread; a failure of the call is logged and reported as false.</summary>
internal static class RUnitHost
{
    public static async Task<bool> InvokeWithCancellationAsync(CancellationToken cancellationToken, Func<bool> work)
    {
        try { return await Task.Run(work, cancellationToken).WaitAsync(cancellationToken); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Exception(ex, "R", "R", "R");
            return false;
        }
    }
}
