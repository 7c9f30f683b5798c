/*
 * Steps LicenseSessionMonitor through a day of refused checks using a fake clock. It calls
 * TickAsync at chosen instants and counts the requests RefusingLicenseServer receives, showing
 * when checks go out, when the offline warning starts and when the offline lock falls.
 */
using AlreDex.Desktop.Services;
using LicenseServerStandIn;

namespace AlreDex.Tests.Licence;

[Collection("Language")]
public class LicenseSessionMonitorTests
{
    [Fact]
    public async Task FailingChecksRetryEveryFiveMinutesWarnAt20HoursAndLockAt24()
    {
        await using var server = new RefusingLicenseServer();
        using var device = DeviceIdentity.ForTest(new[] { ("bios", "PF2K7Q1X") });
        var client = new LicenseClientService(device, new LicenseServerConfig { Endpoint = server.Endpoint });
        // The clock is a captured local in milliseconds that the monitor reads through the lambda,
        // so each At call moves time without any waiting.
        long now = 1_000_000;
        // The monitor starts from an active, usable licence and still holds it as LastInfo after
        // locking.
        var granted = new LicenseInfo { Status = LicenseStatus.Active, CanUse = true };
        using var monitor = new LicenseSessionMonitor(ct => client.CheckAsync("periodic", ct), granted, () => now);
        int changed = 0;
        monitor.Changed += () => changed++;

        async Task At(TimeSpan sinceStart, int checks)
        {
            now = 1_000_000 + (long)sinceStart.TotalMilliseconds;
            await monitor.TickAsync();
            Assert.Equal(checks, server.Requests.Count);
        }

        var hour = TimeSpan.FromHours(1);
        var minute = TimeSpan.FromMinutes(1);
        await At(hour - minute, 0);
        await At(hour, 1);                      // the hourly check, refused
        await At(hour + 4 * minute, 1);
        await At(hour + 5 * minute, 2);         // retried five minutes after the failure
        // A tick sends at most one check when one is due, so this single tick after a long gap
        // adds exactly one request.
        await At(20 * hour - minute, 3);
        Assert.False(monitor.OfflineWarning);
        Assert.Equal(0, changed);

        await At(20 * hour, 3);
        Assert.True(monitor.OfflineWarning);
        Assert.True(monitor.Allowed);

        await At(24 * hour - minute, 4);
        Assert.Equal(LicenseLock.None, monitor.Lock);
        int beforeLock = changed;
        await At(24 * hour, 4);
        // The tick at 24 hours sends no request because the last check was one minute earlier. The
        // lock still falls, and Changed fires exactly once for it.
        Assert.Equal(LicenseLock.Offline, monitor.Lock);
        Assert.False(monitor.Allowed);
        Assert.Equal(beforeLock + 1, changed);
        Assert.Same(granted, monitor.LastInfo);
        Assert.All(server.Requests, r => Assert.Equal("license_check", r.Query["action"]));
    }
}
