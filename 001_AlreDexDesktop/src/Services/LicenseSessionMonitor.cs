using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlreDex.Desktop.Services;

/// <summary>
/// Watches the license while the program is running:
/// every <see cref="CheckEvery"/> it asks the server for the status; after
/// <see cref="LockAfter"/> without contact the program is locked.<para/>
/// Time is measured with a monotonic tick counter, so changing the system
/// clock does not affect it.
/// </summary>
public sealed class LicenseSessionMonitor : IDisposable
{
    /// <summary>
    /// Fixed intervals: hourly checks, retries five minutes after a failure, a warning at 20 h and
    /// a lock at 24 h without contact.
    /// </summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);
    public static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan WarnAfter = TimeSpan.FromHours(20);
    public static readonly TimeSpan LockAfter = TimeSpan.FromHours(24);

    private readonly Func<CancellationToken, Task<LicenseCheckResult>> _check;
    /// <summary>
    /// Millisecond clock that can be injected for tests; the default is Environment.TickCount64,
    /// which is monotonic.
    /// </summary>
    private readonly Func<long> _nowMs;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _busy = new(1, 1);
    private long _lastContactMs;
    private long _nextCheckMs;
    private Timer? _timer;

    public LicenseLock Lock { get; private set; } = LicenseLock.None;
    public bool Allowed => Lock == LicenseLock.None;
    public LicenseInfo? LastInfo { get; private set; }

    /// <summary>No contact for 20 hours or more, while not yet locked - the user is warned.</summary>
    public bool OfflineWarning => Lock == LicenseLock.None && SinceContact >= WarnAfter;

    /// <summary>Remaining time until the offline lock.</summary>
    public TimeSpan UntilOfflineLock => LockAfter - SinceContact;
    /// <summary>
    /// Clamped at zero, so a clock that reads behind the last contact gives zero elapsed instead of
    /// a negative span.
    /// </summary>
    public TimeSpan SinceContact => TimeSpan.FromMilliseconds(Math.Max(0, _nowMs() - _lastContactMs));

    /// <summary>Raised when the state changes.</summary>
    public event Action? Changed;

    public LicenseSessionMonitor(Func<CancellationToken, Task<LicenseCheckResult>> check,
        LicenseInfo? startInfo, Func<long>? nowMs = null)
    {
        _check = check;
        _nowMs = nowMs ?? (() => Environment.TickCount64);
        LastInfo = startInfo; // It was connected at startup - the clock starts from here
        // Startup counts as contact, so the first lock can come no sooner than 24 h after
        // construction.
        _lastContactMs = _nowMs();
        _nextCheckMs = _lastContactMs + (long)CheckEvery.TotalMilliseconds;
    }

    public void Start()
    {
        // The timer is created once; calling Start again keeps the existing one.
        _timer ??= new Timer(_ => _ = TickAsync(), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// One round: a check when one is due (or forced), then the offline lock is evaluated.
    /// A check takes time (server timeout), ticks do not overlap - if the previous one is working,
    /// this one just skips.
    /// </summary>
    public async Task TickAsync(bool force = false)
    {
        // Zero wait: an overlapping tick returns at once instead of queueing behind a slow check.
        if (!await _busy.WaitAsync(0)) return;
        try
        {
            // The snapshot lets a change in lock or warning state raise Changed once at the end.
            var before = (Lock, OfflineWarning);
            if (force || _nowMs() >= _nextCheckMs)
            {
                LicenseCheckResult result;
                try
                {
                    result = await _check(_stop.Token);
                }
                catch (OperationCanceledException)
                {
                    // The semaphore is still released by finally on this early return.
                    return; // The program is closing
                }

                if (result.IsOk)
                {
                    // Only a verified answer resets the contact clock; failures leave the offline
                    // countdown running.
                    _lastContactMs = _nowMs();
                    _nextCheckMs = _lastContactMs + (long)CheckEvery.TotalMilliseconds;
                    LastInfo = result.Info;
                    if (result.Info!.Status == LicenseStatus.Banned)
                    {
                        // Banned is set on every banned answer and nothing in this class clears it
                        // again.
                        Lock = LicenseLock.Banned; // A ban is not lifted by a later check.
                        AppLog.Warn("License: this PC was banned; the program is locked");
                    }
                    else if (Lock == LicenseLock.Offline)
                    {
                        Lock = LicenseLock.None; // It came back after a lock - continue
                        AppLog.Info("License: the server answered again; unlocked");
                    }
                    Changed?.Invoke();
                }
                else
                {
                    // A failed check retries after five minutes instead of an hour, for example at
                    // 60:00 and then 65:00.
                    _nextCheckMs = _nowMs() + (long)RetryEvery.TotalMilliseconds;
                }
            }

            // The lock is evaluated every tick, even when no check was due, so it takes effect
            // within about one timer minute of the 24 h mark.
            if (Lock == LicenseLock.None && SinceContact >= LockAfter)
            {
                Lock = LicenseLock.Offline;
                AppLog.Warn("License: no contact with the license server for 24 hours; the program is locked");
            }
            // Changed can fire twice in one tick: once after a good answer and again if the lock
            // or warning changed.
            if (before != (Lock, OfflineWarning)) Changed?.Invoke();
        }
        finally
        {
            _busy.Release();
        }
    }

    public void Dispose()
    {
        // Cancelling first makes a running check end with OperationCanceledException, and that
        // tick returns quietly.
        _stop.Cancel();
        _timer?.Dispose();
    }
}
