/*
 * Checks a signed update manifest on a relay and downloads, verifies and stages the installer it
 * points to, without running it. A background loop started by Start, and the tray's CheckNowAsync,
 * both go through CheckAsync, which lets one check run at a time, asks FetchManifestAsync for a
 * verified manifest and may then await DownloadAsync. State, Available, StagedInstaller and
 * Progress are shared by these paths, and each state change goes through Raise, which posts
 * Changed to the UI dispatcher. CheckAsync keeps a count of failed checks in a row, and the loop
 * uses it to pick its backoff. Dispose cancels the loop and any pending report before releasing
 * the client and semaphore.
 */
#nullable enable

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Serilog;
using TextObserver.Core.Updates;

namespace TextObserver.Wpf.Updates
{
    /// <summary>
    /// Discovers, downloads and stages updates for TextObserver.Wpf. Checks a relay
    /// (see <see cref="UpdateKeys.BaseAddress"/>) which answers with a signed manifest; nothing is ever
    /// run from here - an update is fetched, verified against both its SHA-256 and its file version, and
    /// staged.
    /// </summary>
    public sealed class UpdateService : IDisposable
    {
        /// <summary>
        /// Shared by manifest requests and reports. Downloads use their own client without this
        /// base address or timeout.
        /// </summary>
        private readonly HttpClient _http;
        private readonly Random _jitter = new();
        /// <summary>
        /// Capacity one, so at most one CheckAsync, including any download it awaits, is in flight
        /// at a time.
        /// </summary>
        private readonly SemaphoreSlim _oneAtATime = new(1, 1);
        /// <summary>
        /// Cancelled only by Dispose; its token ends the background loop and pending reports.
        /// </summary>
        private readonly CancellationTokenSource _stopping = new();
        /// <summary>
        /// Loaded once at construction and replaced as a whole by UpdateSettingsFrom; the loop
        /// re-reads it on every pass.
        /// </summary>
        private UpdateSettings _settings = UpdateSettings.Load();
        /// <summary>
        /// Raised by checks that end unreachable or throw; reset to zero by any usable relay
        /// answer, including "no update".
        /// </summary>
        private int _consecutiveFailures;

        public UpdateService()
        {
            // The 10-second timeout applies to the manifest request; when it expires, the
            // TaskCanceledException is caught in FetchManifestAsync and counts as unreachable.
            _http = new HttpClient { BaseAddress = new Uri(UpdateKeys.BaseAddress), Timeout = TimeSpan.FromSeconds(10) };
            // The same User-Agent, carrying the running version, is set again on the download
            // client.
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(ala.axg.aBy() + CurrentVersion + ala.axg.aBZ());
            _http.DefaultRequestHeaders.Add(ala.axg.aBz(), ala.axg.abA());
        }

        /// <summary>The running version, in the same codes as the manifest carries.</summary>
        public static string CurrentVersion => VersionOrder.Current(typeof(UpdateService).Assembly);

        /// <summary>
        /// Returns the live object, so changes to its properties take effect on the loop's next
        /// pass without a call to UpdateSettingsFrom.
        /// </summary>
        public UpdateSettings Settings => _settings;
        public UpdateState State { get; private set; } = UpdateState.Idle;

        /// <summary>The manifest behind the current update, null when there is none.</summary>
        public UpdateManifest? Available { get; private set; }

        /// <summary>Where the downloaded installer ended up, once <see cref="State"/> is Ready.</summary>
        public string? StagedInstaller { get; private set; }

        /// <summary>
        /// Fraction of the manifest's size on disk, from 0 to 1; set to 1 only when an installer is
        /// staged.
        /// </summary>
        public double Progress { get; private set; }

        /// <summary>State changes, always raised on the UI dispatcher.</summary>
        public event EventHandler? Changed;

        /// <summary>
        /// State is set at once on the calling thread, while the event is queued. Handlers read
        /// State when they run, so after quick changes they may see a later state. Without a WPF
        /// Application the state still changes but no event is sent.
        /// </summary>
        private void Raise(UpdateState state)
        {
            State = state;
            var app = System.Windows.Application.Current;

            if (app is null)
                return;
            app.Dispatcher.BeginInvoke(() => Changed?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Unreachable also covers error statuses, unparseable bodies and bad signatures, so each
        /// of these adds to the failure count and the backoff.
        /// </summary>
        private enum FetchResult { Unreachable, NoUpdate, Found }

        /// <summary>Starts the background loop: check at a jittered interval, download without asking.</summary>
        public void Start()
        {
            // Without a configured relay no loop is started, and later calls to CheckNowAsync
            // report that updates are not set up.
            if (!UpdateKeys.IsConfigured)
            {
                Log.Information(ala.axg.aba());
                return;
            }

            Log.Information(ala.axg.abB(), UpdateKeys.BaseAddress, _settings.Interval.TotalMinutes, CurrentVersion);
            // Fire-and-forget on the thread pool; cancellation through _stopping is the only way
            // to end it.
            _ = Task.Run(() => LoopAsync(_stopping.Token));
        }

        private async Task LoopAsync(CancellationToken ct)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }   // let startup finish first
            catch (OperationCanceledException) { return; }

            while (!ct.IsCancellationRequested)
            {
                // With AutoCheck off the loop keeps waiting and re-reading settings, so switching
                // it on takes effect at the next wake-up.
                if (_settings.AutoCheck)
                    await CheckAsync(userInitiated: false, ct);

                // Jitter keeps a fleet of installs from hitting the relay in lockstep; after a streak
                // of failures back off from the larger of the interval and one hour.
                TimeSpan delay;
                if (_consecutiveFailures == 0)
                {
                    // Scales the interval by a factor from 0.9 up to 1.1. For example, a 60-minute
                    // interval gives a wait between 54 and 66 minutes.
                    delay = TimeSpan.FromMinutes(_settings.Interval.TotalMinutes * (0.9 + _jitter.NextDouble() * 0.2));
                }
                else
                {
                    // One failure gives factor 1, two give 2, three or more give 4. The inner Min
                    // caps the shift. With a 15-minute interval and three failures the wait is
                    // max(15 min, 1 h) × 4 = 4 hours, with no jitter.
                    int factor = Math.Min(1 << Math.Min(_consecutiveFailures - 1, 2), 4);
                    delay = TimeSpan.FromTicks(Math.Max(_settings.Interval.Ticks,
                        TimeSpan.FromHours(1).Ticks) * factor);
                }

                try { await Task.Delay(delay, ct); }
                catch (OperationCanceledException) { return; }
            }
        }

        /// <summary>Asked for by the tray menu: always checks, and surfaces a result either way.</summary>
        public async Task<string?> CheckNowAsync(CancellationToken ct = default)
        {
            if (!UpdateKeys.IsConfigured)
                return "Updates are not set up for this build yet.";

            // The returned text is for display; null means nothing needs showing.
            var result = await CheckAsync(userInitiated: true, ct);
            return result switch
            {
                CheckOutcome.UpToDate => $"You're on the latest version ({CurrentVersion}).",
                CheckOutcome.Found => null,   // announced through the tray balloon
                CheckOutcome.Unreachable => "The update server could not be reached. Try again later.",
                CheckOutcome.Rejected => "The update was offered but did not pass verification.",
                _ => null
            };
        }

        private enum CheckOutcome { UpToDate, Found, Unreachable, Rejected }

        private async Task<CheckOutcome> CheckAsync(bool userInitiated, CancellationToken ct)
        {
            // Background checks give up at once if a check is running and user checks wait up to
            // 30 seconds; either way a lost race reports UpToDate. If ct is cancelled during the
            // wait, the exception is thrown before the try, so the finally does not release a slot
            // it never took.
            if (!await _oneAtATime.WaitAsync(userInitiated ? TimeSpan.FromSeconds(30) : TimeSpan.Zero, ct))
                return CheckOutcome.UpToDate;    // another check got there first
            try
            {
                // Captured before Checking replaces it, so a failed check can restore it.
                var previous = State;
                Raise(UpdateState.Checking);
                var (result, manifest) = await FetchManifestAsync(ct);

                if (result == FetchResult.Unreachable)
                {
                    _consecutiveFailures++;
                    // Re-raising the state from before the check keeps an Available or Ready update on screen
                    // through a failed check.
                    Raise(Available is null ? UpdateState.Idle : previous);   // keep showing a known update
                    return CheckOutcome.Unreachable;
                }

                // Any reply that is not Unreachable counts as contact: it resets the backoff and
                // records the check time.
                _consecutiveFailures = 0;
                _settings.LastCheckUtc = DateTime.UtcNow;
                _settings.Save();

                if (result == FetchResult.NoUpdate || manifest is null)
                {
                    // Clears a previously announced update that the relay no longer offers.
                    Available = null;
                    Raise(UpdateState.Idle);
                    return CheckOutcome.UpToDate;
                }

                // Only background checks honour a skipped version. A check from the tray offers
                // that same version again.
                if (!userInitiated && VersionOrder.AreSame(manifest.Latest, _settings.SkippedVersion))
                {
                    Raise(UpdateState.Idle);    // the user said no to exactly this one, don't nag again
                    return CheckOutcome.UpToDate;
                }

                Available = manifest;
                Raise(UpdateState.Available);

                // The download is awaited while the semaphore is held, so during a download any
                // other check returns UpToDate, at once or after its 30-second wait.
                if (_settings.AutoDownload)
                    await DownloadAsync(manifest, ct);
                return CheckOutcome.Found;
            }
            catch (Exception ex)
            {
                // Anything that escapes the steps above counts as a failed check for the backoff.
                Log.Debug(ex, ala.axg.aKO());
                _consecutiveFailures++;
                return CheckOutcome.Unreachable;
            }
            finally { _oneAtATime.Release(); }
        }

        private async Task<(FetchResult Result, UpdateManifest? Manifest)> FetchManifestAsync(CancellationToken ct)
        {
            try
            {
                // The query carries the escaped running version, the install id and the escaped OS
                // version string.
                string path = $"{ala.axg.aKu()}{Uri.EscapeDataString(CurrentVersion)}"
                    + ala.axg.aKV()
                    + $"{ala.axg.aKv()}{InstallId.Value}"
                    + ala.axg.aKW()
                    + Uri.EscapeDataString(Environment.OSVersion.VersionString);

                using var response = await _http.GetAsync(path, ct);

                // 204 and 304 mean the relay answered with nothing to offer, which is not a
                // failure.
                if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotModified)
                    return (FetchResult.NoUpdate, null);

                if (!response.IsSuccessStatusCode)
                {
                    Log.Debug(ala.axg.aKw(), (int)response.StatusCode);
                    return (FetchResult.Unreachable, null);
                }

                var body = await response.Content.ReadAsStringAsync(ct);
                // Only the body length is logged when it can't be parsed, not the body itself.
                var manifest = UpdateManifest.TryParse(body);
                if (manifest is null)
                {
                    Log.Debug(ala.axg.aKX(), body.Length);
                    return (FetchResult.Unreachable, null);
                }

                // The signature is checked before IsUnderstood and the version comparison, so no
                // field of an unsigned manifest decides the outcome.
                if (!UpdateSignature.Verify(manifest, ala.axg.aBY()))
                {
                    Log.Warning(ala.axg.aKx(), manifest.Latest);
                    return (FetchResult.Unreachable, null);
                }

                // Unlike the cases above this returns NoUpdate, so the failure count is reset.
                if (!manifest.IsUnderstood())
                {
                    Log.Information(ala.axg.aKY(), manifest.Latest, manifest.Artifact.Kind, manifest.SchemaVersion);
                    return (FetchResult.NoUpdate, null);   // a format we cannot read is not ours to install
                }

                // Only a strictly newer version is offered; an equal or older one is NoUpdate.
                if (!VersionOrder.IsNewer(manifest.Latest, CurrentVersion))
                    return (FetchResult.NoUpdate, null);

                Log.Information(ala.axg.aKy(), manifest.Latest, CurrentVersion);
                return (FetchResult.Found, manifest);
            }
            catch (HttpRequestException) { return (FetchResult.Unreachable, null); }
            catch (TaskCanceledException) { return (FetchResult.Unreachable, null); }   // timeout, not cancellation
            catch (OperationCanceledException) { return (FetchResult.Unreachable, null); }
            catch (UriFormatException uriEx) { Log.Debug(uriEx, ala.axg.aKZ()); return (FetchResult.Unreachable, null); }
        }

        /// <summary>
        /// Downloads the artifact into a per-version staging folder, resuming a half-finished download,
        /// and leaves it there only once its hash and its embedded version both match. Anything that
        /// does not match is deleted so the next attempt starts clean.
        /// </summary>
        public async Task DownloadAsync(UpdateManifest manifest, CancellationToken ct = default)
        {
            if (manifest is null)
                return;
            try
            {
                // Each version gets its own folder under the staging root, named by the manifest's
                // version string.
                var folder = StagingFolderFor(manifest.Latest);
                Directory.CreateDirectory(folder);
                var final = Path.Combine(folder, ala.axg.aKq());
                // The download writes only to the partial name and is renamed to the final name
                // after both checks pass.
                var partial = final + ala.axg.aKR();

                // Already staged earlier (could be across a restart): re-verify rather than re-download.
                if (File.Exists(final) && UpdateManifest.HashesMatch(UpdateManifest.Sha256OfFile(final), manifest.Artifact.Sha256))
                {
                    StagedInstaller = final;
                    PurgeOtherVersions(manifest.Latest);
                    Raise(UpdateState.Ready);
                    return;
                }

                Raise(UpdateState.Downloading);

                // The resume offset. A partial file of 40,000,000 bytes sends a Range header
                // starting at 40000000.
                long have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                if (have > manifest.Artifact.SizeBytes)
                {
                    File.Delete(partial);   // larger than the artifact: nothing good can come of it
                    have = 0;
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, manifest.Artifact.Url);
                if (have > 0)
                    request.Headers.Range = new RangeHeaderValue(have, null);

                // No client timeout, so only ct ends a stalled download. The manifest's artifact
                // URL is used as given, since this client has no base address.
                using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
                client.DefaultRequestHeaders.UserAgent.ParseAdd(ala.axg.aBy() + CurrentVersion + ala.axg.aBZ());

                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                // A resume answered with anything other than 206 restarts from zero; have = 0
                // makes the stream below use Create, which truncates.
                if (have > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    have = 0;                              // the relay ignored the range: start again
                    if (File.Exists(partial)) File.Delete(partial);
                }
                // After an error status the update stays Available, so a later check can retry.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Debug(ala.axg.aKr(), (int)response.StatusCode);
                    Raise(UpdateState.Available);
                    return;
                }

                long total = manifest.Artifact.SizeBytes;
                // Append continues a resumed file and Create truncates a fresh one. FileShare.None
                // keeps other writers out during the download.
                await using (var source = await response.Content.ReadAsStreamAsync(ct))
                await using (var target = new FileStream(partial, have > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
                {
                    var buffer = new byte[64 * 1024];
                    long written = have;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), ct);
                        written += read;
                        // Counts bytes already on disk, so a resume starts partway. Of 50,000,000
                        // bytes, 25,600,000 written gives 0.512. An event is raised only on a step
                        // of at least 0.01.
                        var p = total > 0 ? (double)written / total : 0;
                        if (p - Progress >= 0.01) { Progress = p; Raise(UpdateState.Downloading); }
                    }
                }

                // Hashes the whole file, resumed bytes included, against the signed manifest
                // value.
                var hash = UpdateManifest.Sha256OfFile(partial);
                if (!UpdateManifest.HashesMatch(hash, manifest.Artifact.Sha256))
                {
                    Log.Warning(ala.axg.aKS(), manifest.Latest, hash, manifest.Artifact.Sha256);
                    File.Delete(partial);                  // a mismatch is never kept for a "resume"
                    Raise(UpdateState.Available);
                    return;
                }
                // A second check: the file's embedded version must match the one the manifest
                // names.
                if (!UpdateInstaller.FileVersionMatches(partial, manifest.Artifact.FileVersion))
                {
                    Log.Warning(ala.axg.aKs(), manifest.Latest);
                    File.Delete(partial);
                    Raise(UpdateState.Available);
                    return;
                }

                // File.Move with two arguments throws when the target exists, so an old file at
                // the final path is deleted first.
                if (File.Exists(final)) File.Delete(final);
                File.Move(partial, final);
                StagedInstaller = final;
                Progress = 1;
                // Older staged versions are removed only after this one is verified and in place.
                PurgeOtherVersions(manifest.Latest);
                Raise(UpdateState.Ready);
                Log.Information(ala.axg.aKT(), manifest.Latest, final);
                // Not awaited; ReportAsync swallows its own exceptions.
                _ = ReportAsync(ala.axg.aKt(), manifest.Latest);
            }
            catch (OperationCanceledException) { /* shutting down: leave the partial file for a later resume */ }
            catch (Exception ex)
            {
                // Falls back to Available when a manifest is known, so the update stays offered.
                Log.Debug(ex, ala.axg.aKU());
                Raise(Available is null ? UpdateState.Idle : UpdateState.Available);
            }
        }

        /// <summary>
        /// Staging uses local application data, unlike the settings file, which is under roaming
        /// application data.
        /// </summary>
        private static string StagingRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ala.axg.dd(), ala.axg.abb());

        private static string StagingFolderFor(string version) => Path.Combine(StagingRoot, version);

        /// <summary>
        /// Deletes every folder under the staging root except the one whose name matches keep,
        /// ignoring case. A folder that can't be deleted is left for a later purge.
        /// </summary>
        private static void PurgeOtherVersions(string keep)
        {
            try
            {
                if (!Directory.Exists(StagingRoot)) return;
                foreach (var dir in Directory.GetDirectories(StagingRoot))
                {
                    if (string.Equals(Path.GetFileName(dir), keep, StringComparison.OrdinalIgnoreCase))
                        continue;
                    try { Directory.Delete(dir, recursive: true); } catch (Exception) { /* leave it for later */ }
                }
            }
            catch (Exception ex) { Log.Debug(ex, ala.axg.abC()); }
        }

        /// <summary>Forgets an update the user has declined, until a newer one appears.</summary>
        public void Skip(string version)
        {
            // Saved, so the skip survives restarts. The staged file stays on disk; only the
            // reference to it is dropped.
            _settings.SkippedVersion = version;
            _settings.Save();
            Available = null;
            StagedInstaller = null;
            Raise(UpdateState.Idle);
        }

        public void UpdateSettingsFrom(UpdateSettings settings)
        {
            // Replaces the object the loop reads. A wait already in progress keeps its length, and
            // the new interval applies from the next pass.
            _settings = settings;
            _settings.Save();
            // Re-raises the current state so the UI refreshes without a change of state.
            Raise(State);
        }

        /// <summary>Best-effort, anonymous lifecycle report.</summary>
        public async Task ReportAsync(string @event, string toVersion)
        {
            // Reports are sent only when the relay is configured and automatic checks are on.
            if (!UpdateKeys.IsConfigured || !_settings.AutoCheck)
                return;
            try
            {
                // Uses the _stopping token, so Dispose cancels a pending report. The response
                // status is not checked.
                await _http.PostAsJsonAsync(ala.axg.aKz(), new
                {
                    @event,
                    install = InstallId.Value,
                    from = CurrentVersion,
                    to = toVersion,
                    platform = ala.axg.akA(),
                    os = Environment.OSVersion.VersionString,
                    channel = ala.axg.aka()
                }, _stopping.Token);
            }
            catch (Exception) { /* telemetry never fails anything */ }
        }

        public void Dispose()
        {
            // Cancelling first lets the loop and pending reports see cancellation before their
            // resources are disposed.
            try { _stopping.Cancel(); } catch (Exception) { }
            _stopping.Dispose();
            _oneAtATime.Dispose();
            _http.Dispose();
        }
    }
}
