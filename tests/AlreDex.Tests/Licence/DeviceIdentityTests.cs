/*
 * Checks how DeviceIdentity turns raw hardware readings into hashed signals. HashSignal must
 * reproduce one fixed hash, and ForTest-built devices must normalise each reading or move its kind
 * into Summary["junk"]. Readings that normalise to the same value under the same kind must
 * collapse into one signal.
 */
using AlreDex.Desktop.Services;

namespace AlreDex.Tests.Licence;

public class DeviceIdentityTests
{
    [Fact]
    public void SignalHashIsTheServersKeyedHashOfKindAndValue()
    {
        // Fixed value: the server compares these hashes, so salt and "kind:value" form must not drift.
        Assert.Equal("d9bce5124c1af801bca62a9ae46cc965b0c1bd57a0f8d859062b750748bc21d4",
            DeviceIdentity.HashSignal("mac", "001A2B3C4D5E"));
        // The kind is part of the hashed input, so the same value under another kind hashes
        // differently.
        Assert.NotEqual(DeviceIdentity.HashSignal("mac", "001A2B3C4D5E"), DeviceIdentity.HashSignal("disk", "001A2B3C4D5E"));
    }

    /// <summary>
    /// Each row pairs a raw reading with the normalised text expected to be hashed, or with null
    /// when the reading must be rejected and listed as junk. The MAC loses its colons and is
    /// upper-cased, and the disk reading loses spaces, dots and dashes. The BIOS reading keeps its
    /// dash and collapses its double space to one.
    /// </summary>
    [Theory]
    [InlineData("mac", "00:1a:2b:3c:4d:5e", "001A2B3C4D5E")]
    [InlineData("disk", " wd-123.45 6 ", "WD123456")]
    [InlineData("bios", "pf2k  7q-1x", "PF2K 7Q-1X")]
    [InlineData("tpm", "INVALID-0123", "INVALID0123")]
    [InlineData("bios", "To Be Filled By O.E.M.", null)]
    [InlineData("board", "Default string", null)]
    [InlineData("bios", "ab-1", null)]
    [InlineData("disk", "0000-0000", null)]
    [InlineData("uuid", "03000200-0400-0500-0006-000700080009", null)]
    [InlineData("mac", "00:1A:2B:3C:4D", null)]
    public void SignalsAreNormalisedAndPlaceholdersDropped(string kind, string raw, string? kept)
    {
        using var device = DeviceIdentity.ForTest(new[] { (kind, raw) });

        var junk = (string[])device.Summary["junk"];
        if (kept == null)
        {
            Assert.Empty(device.Signals);
            Assert.Equal(new[] { kind }, junk);
        }
        else
        {
            Assert.Equal(new DeviceSignal(kind, DeviceIdentity.HashSignal(kind, kept)), Assert.Single(device.Signals));
            Assert.Empty(junk);
        }
    }

    [Fact]
    public void TheSameValueTwiceGivesOneSignal()
    {
        using var device = DeviceIdentity.ForTest(new[]
        {
            ("mac", "00:1A:2B:3C:4D:5E"), ("mac", "00-1a-2b-3c-4d-5e"), ("disk", "00:1A:2B:3C:4D:5E"),
        });

        // Both MAC spellings normalise alike and give one signal. The disk with the same text
        // stays separate because its kind differs, and the assertion also fixes first-seen order.
        Assert.Equal(new[] { "mac", "disk" }, device.Signals.Select(s => s.Kind));
    }
}
