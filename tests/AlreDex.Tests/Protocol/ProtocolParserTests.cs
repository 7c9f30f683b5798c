/*
 * Tests ScoreboardProtocolService with no transport attached. Frames made by the service's static
 * builders go either straight into a Parse method or through ProcessIncomingRawBytes, and
 * GetActiveFieldsDictionary gives back named fields such as Time and HomeScore. Most tests compare
 * those fields with the builder arguments, so the builder and the parser check each other.
 * FeedInChunks splits a buffer across several reads, which tests that the stream reassembles
 * frames. Other tests cover option flags, automatic protocol detection, rules learned for unknown
 * frames, manual re-entry of LastRawPacket, simulation state and a configuration export and import
 * round trip.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlreDex.Desktop.Services;

namespace AlreDex.Tests.Protocol;

public class ProtocolParserTests
{
    /// <summary>
    /// Each test gets a fresh service. The sport branch is set before the mode, and basketball is
    /// the default because most frames here use the basketball layout.
    /// </summary>
    private static ScoreboardProtocolService Service(ScoreboardDataSourceMode mode, ScoreboardSportBranch sport = ScoreboardSportBranch.Basketball)
    {
        var s = new ScoreboardProtocolService();
        s.SetSportBranch(sport);
        s.SetMode(mode);
        return s;
    }

    /// <summary>
    /// Only the listed keys are checked, so other fields may hold anything. A missing key and a
    /// wrong value both fail, and the message shows the key, the expected value and the value read,
    /// which is null when the key is absent.
    /// </summary>
    private static void AssertFields(ScoreboardProtocolService s, params (string key, string value)[] expected)
    {
        var fields = s.GetActiveFieldsDictionary();
        foreach (var (key, value) in expected) Assert.True(fields.TryGetValue(key, out var v) && v == value, $"{key}: expected '{value}', got '{v}'");
    }

    /// <summary>Feeds bytes in three uneven chunks, as a socket read loop would.</summary>
    private static void FeedInChunks(ScoreboardProtocolService s, byte[] data)
    {
        // For the 40-byte Binary40 frame, a = 13 and b = 27, so the chunks are 13, 14 and 13 bytes
        // long. The +1 makes the middle chunk one byte longer.
        int a = data.Length / 3, b = data.Length * 2 / 3 + 1;
        // Each slice is a new array and its full length is passed as the count, so the service
        // sees three separate reads with no spare bytes.
        foreach (var (from, to) in new[] { (0, a), (a, b), (b, data.Length) })
            s.ProcessIncomingRawBytes(data[from..to], to - from);
    }

    /// <summary>
    /// Only the clock and the scores vary. The fixed arguments read back in the tests as ShotClock
    /// "21", Period "3", HomeFouls "4", AwayFouls "P" ("5" when ConvertPenaltyPTo5 is set),
    /// HomeTimeouts "2", AwayTimeouts "1", home possession and Horn "1".
    /// </summary>
    private static byte[] Binary40(string clock, int home, int away) =>
        ScoreboardProtocolService.BuildBinary40BasketballFrame(clock, "21", 'T', "", "3", home, "4", 1, true, 2, away, "P", 0, false, 1, false, true);

    // The two sample frames beside the parser are the builder's test vectors.
    [Theory]
    [InlineData(" 9:30", "4.2", "1", 54, "2", 0, false, 1, 35, "3", 0, false, 2,
        "02 00 24 01 06 42 30 30 30 30 20 39 3A 33 30 34 32 2E 54 20 20 20 20 20 31 20 35 34 20 32 20 31 20 33 35 20 33 20 32 2B")]
    [InlineData(" 5:00", "24", "O", 6, "P", 0, false, 1, 9, "1", 0, true, 0,
        "02 00 24 01 06 42 30 30 30 30 20 35 3A 30 30 32 34 20 54 20 20 20 20 20 4F 20 20 36 20 50 20 31 20 20 39 20 31 38 30 26")]
    public void Binary40BuilderReproducesTheSampleFrames(string clock, string shot, string period, int home, string homeFouls, int homeBonus, bool homePoss,
        int homeTo, int away, string awayFouls, int awayBonus, bool awayPoss, int awayTo, string expectedHex)
    {
        // Both rows pass false for the last two flags. Period and fouls are strings, so a letter
        // such as "O" or "P" can be sent in place of a digit.
        var frame = ScoreboardProtocolService.BuildBinary40BasketballFrame(clock, shot, 'T', "", period, home, homeFouls, homeBonus, homePoss, homeTo,
            away, awayFouls, awayBonus, awayPoss, awayTo, false, false);
        // Comparing as space-separated uppercase hex makes a failure message show which byte
        // differs.
        Assert.Equal(expectedHex, string.Join(" ", frame.Select(b => b.ToString("X2"))));
    }

    [Fact]
    public void Binary40FrameSplitAcrossChunksParsesBack()
    {
        var s = Service(ScoreboardDataSourceMode.Binary40Basketball);
        // The "5" asserted for AwayFouls depends on this option, because the helper sends away
        // fouls as "P".
        s.Binary40Config.ConvertPenaltyPTo5 = true;
        int events = 0;
        // Counting events shows that one frame split over three reads raises exactly one update,
        // not one per chunk.
        s.FieldsUpdated += () => events++;
        long before = s.ReceivedPacketsCount;

        // The leading space in " 7:15" does not appear in the parsed Time, which reads "7:15".
        FeedInChunks(s, Binary40(" 7:15", 88, 102));

        Assert.Equal(1, events);
        Assert.Equal(before + 1, s.ReceivedPacketsCount);
        AssertFields(s, ("Time", "7:15"), ("ShotClock", "21"), ("Period", "3"), ("HomeScore", "88"), ("AwayScore", "102"),
            ("HomeFouls", "4"), ("AwayFouls", "5"), ("HomeBonus", "1"), ("HomePossession", "1"), ("AwayPossession", "0"),
            ("Possession", "1"), ("HomeTimeouts", "2"), ("AwayTimeouts", "1"), ("Horn", "1"));
    }

    [Fact]
    public void Binary40BadChecksumIsRefusedOnceCheckingIsOn()
    {
        var s = Service(ScoreboardDataSourceMode.Binary40Basketball);
        s.Binary40Config.VerifyXorChecksum = true;
        // This good frame shows that checking does not reject valid frames. It also sets the state
        // that the bad frame must leave alone.
        Assert.True(s.ParseBinary40BasketballFrame(Binary40(" 6:00", 41, 39)));
        var bad = Binary40(" 5:00", 50, 49);
        // XOR with 0xFF inverts every bit of the final byte, so the byte can never keep its
        // original value.
        bad[39] ^= 0xFF;
        long before = s.ReceivedPacketsCount;

        Assert.False(s.ParseBinary40BasketballFrame(bad));
        // A refused frame is not counted and changes no field. Time and HomeScore still hold the
        // 6:00 and 41 from the good frame.
        Assert.Equal(before, s.ReceivedPacketsCount);
        AssertFields(s, ("Time", "6:00"), ("HomeScore", "41"));
    }

    [Fact]
    public void Ascii26SampleBuildsAndParsesBackThroughTheStream()
    {
        // The builder must reproduce this 26-character frame exactly before it is used to make the
        // stream frame below.
        const string sample = ":H00083601004A001201A10224";
        Assert.Equal(sample, ScoreboardProtocolService.BuildAscii26Frame(":H", false, 8, 36, 10, 4, 0, 12, 1, 1, 2, 24));

        var s = Service(ScoreboardDataSourceMode.Ascii26Protocol);
        // The argument order, traced from the asserts below, is timer mode, horn, minutes,
        // seconds, home score, fouls, timeouts, away score, fouls, timeouts, period and shot
        // clock. So 11 and 5 read back as "11:05", and true reads back as Horn "1".
        var frame = ScoreboardProtocolService.BuildAscii26Frame(":H", true, 11, 5, 93, 3, 2, 87, 5, 1, 4, 17);
        // The parser has to find the frame between the line breaks while the chunk boundaries cut
        // through it.
        FeedInChunks(s, Encoding.ASCII.GetBytes("\r\n" + frame + "\r\n"));

        AssertFields(s, ("Time", "11:05"), ("HomeScore", "93"), ("AwayScore", "87"), ("HomeFouls", "3"), ("AwayFouls", "5"),
            ("HomeTimeouts", "2"), ("AwayTimeouts", "1"), ("Period", "4"), ("ShotClock", "17"), ("Horn", "1"),
            ("TimerMode", ":H"), ("ClockState", "Running"));
    }

    [Fact]
    public void Ascii26OptionsAndResetApply()
    {
        var s = Service(ScoreboardDataSourceMode.Ascii26Protocol);
        s.AsciiConfig.TrimLeadingZeroOnMinutes = true;
        s.AsciiConfig.FormatPeriodWithOrdinal = true;

        // With both options on, minutes 7 and seconds 9 give "7:09" rather than "07:09", and
        // period 2 gives "2nd". A null shot clock reads as an empty string, and ":T" reads as a
        // stopped clock.
        Assert.True(s.ParseAscii26Frame(ScoreboardProtocolService.BuildAscii26Frame(":T", false, 7, 9, 5, 0, 3, 0, 0, 2, 2, null)));
        AssertFields(s, ("Time", "7:09"), ("ClockState", "Stopped"), ("ShotClock", ""), ("Period", "2nd"), ("HomeScore", "5"));

        // Tenths in the last minute; a blank timeout digit (blinking) holds the last value.
        var tenths = ScoreboardProtocolService.BuildAscii26Frame(":I", false, 8, 30, 5, 0, 3, 0, 0, 2, 3, 4);
        // The character at index 14 becomes a space. With ":I", minutes 8 and seconds 30 read as
        // "8.3", and period 3 reads as "3rd".
        Assert.True(s.ParseAscii26Frame(tenths[..14] + " " + tenths[15..]));
        AssertFields(s, ("Time", "8.3"), ("HomeTimeouts", "3"), ("Period", "3rd"), ("ShotClock", "4"));

        // Letters where digits are expected make the whole frame fail.
        Assert.False(s.ParseAscii26Frame(":H0008XX01004A001201A10224"));
        // ":RE" resets the scores to "0" and Time to "00:00", even with minute trimming on.
        Assert.True(s.ParseAscii26Frame(":RE"));
        AssertFields(s, ("HomeScore", "0"), ("AwayScore", "0"), ("Time", "00:00"));
    }

    [Fact]
    public void FibaJsonSampleParsesHidesSecretsAndRoundTripsThroughTheOutputBuilder()
    {
        var s = Service(ScoreboardDataSourceMode.FibaJsonProtocol);
        // The first two arguments read back as Time "8.4" and ShotClock "4.2", so they are
        // milliseconds shown with tenths. The team names contain non-ASCII letters, so they test
        // UTF-8 through the byte stream.
        var json = ScoreboardProtocolService.BuildSampleFibaJsonPacket(8400, 4200, 4, 89, 87, 5, 4, 1, 0, 2, "ŞAHİN SPOR", "ANADOLU SK");
        // The trailing newline ends the JSON packet in the stream.
        FeedInChunks(s, Encoding.UTF8.GetBytes(json + "\n"));

        AssertFields(s, ("Time", "8.4"), ("ShotClock", "4.2"), ("Period", "4"), ("HomeScore", "89"), ("AwayScore", "87"),
            ("HomeFouls", "5"), ("AwayFouls", "4"), ("HomeTimeouts", "1"), ("AwayTimeouts", "0"), ("Possession", "2"),
            ("HomeName", "ŞAHİN SPOR"), ("AwayShortName", "ANADOLU"), ("HomePlayer2_Points", "8"), ("TimerState", "1"));
        // LastRawPacket keeps the JSON text but drops the sample's match and session identifiers.
        Assert.StartsWith("{", s.LastRawPacket);
        Assert.DoesNotContain("sample-match", s.LastRawPacket);
        Assert.DoesNotContain("sample-session", s.LastRawPacket);
        // The masked raw text is parsed again when a tab-2 option changes: the possession arrow stays.
        Assert.True(s.ParseFibaJsonPacket(s.LastRawPacket));
        AssertFields(s, ("Possession", "2"));

        var fields = s.GetActiveFieldsDictionary();
        var again = Service(ScoreboardDataSourceMode.FibaJsonProtocol);
        // A fresh service that parses the rebuilt packet must produce exactly the same field
        // dictionary. The packet must be a single line so it can be sent newline-delimited.
        var line = ScoreboardProtocolService.BuildFibaJsonFromFields(fields);
        Assert.DoesNotContain('\n', line);
        Assert.True(again.ParseFibaJsonPacket(line));
        Assert.Equal(fields, again.GetActiveFieldsDictionary());
    }

    [Fact]
    public void FibaJsonOptionsApply()
    {
        var s = Service(ScoreboardDataSourceMode.FibaJsonProtocol);
        // With both tenths options off, the same 8400 ms and 4200 ms read below as "00:09" and "5"
        // instead of "8.4" and "4.2", so both are rounded up to whole seconds.
        s.FibaConfig.ShowTenthsInLastMinute = false;
        s.FibaConfig.ShowShotClockTenthsUnder5Sec = false;
        Assert.True(s.ParseFibaJsonPacket(ScoreboardProtocolService.BuildSampleFibaJsonPacket(8400, 4200, 1, 1, 2, 0, 0, 0, 0, 1, "A", "B")));
        AssertFields(s, ("Time", "00:09"), ("ShotClock", "5"));

        s.FibaConfig.UseTimeoutClockInMainTimeWhenActive = true;
        // The timeout timer is running (timer_state 1), so with this option Time shows its 45000
        // ms as "00:45" instead of the main clock's 300000 ms. A zero shot clock that is stopped
        // shows as "". A score sent as the string "12" reads the same way as the number 7.
        Assert.True(s.ParseFibaJsonPacket("{\"timer\":{\"timer_clock\":{\"value\":300000}},\"shotclock_timer\":{\"timer_clock\":0,\"timer_state\":0},"
            + "\"timeout_timer\":{\"timer_clock\":45000,\"timer_state\":1},\"teams\":[{\"score\":\"12\"},{\"score\":7}]}"));
        AssertFields(s, ("Time", "00:45"), ("ShotClock", ""), ("HomeScore", "12"), ("AwayScore", "7"));
        // Truncated JSON returns false.
        Assert.False(s.ParseFibaJsonPacket("{\"timer\":"));
    }

    [Theory]
    [InlineData(ScoreboardDataSourceMode.StramatelProtocol, ScoreboardSportBranch.Basketball)]
    [InlineData(ScoreboardDataSourceMode.StramatelProtocol, ScoreboardSportBranch.Handball)]
    [InlineData(ScoreboardDataSourceMode.StramatelProtocol, ScoreboardSportBranch.Volleyball)]
    [InlineData(ScoreboardDataSourceMode.BodetProtocol, ScoreboardSportBranch.Handball)]
    [InlineData(ScoreboardDataSourceMode.BodetProtocol, ScoreboardSportBranch.IceHockey)]
    public void FrameSplitAcrossChunksParsesBackPerSportLayout(ScoreboardDataSourceMode mode, ScoreboardSportBranch sport)
    {
        var s = Service(mode, sport);
        // The arguments are minutes 6, seconds 4, shot clock 23, period 2, scores 61 and 57, then
        // 4 and 3 (fouls, or sets in volleyball), then timeouts 2 and 1.
        var frame = mode == ScoreboardDataSourceMode.BodetProtocol
            ? ScoreboardProtocolService.BuildBodetFrame(sport, 6, 4, 23, 2, 61, 57, 4, 3, 2, 1)
            : ScoreboardProtocolService.BuildStramatel54Frame(sport, 6, 4, 23, 2, 61, 57, 4, 3, 2, 1);
        // Two bytes of leading noise come before the frame, so the parser must skip them to find
        // where the frame starts.
        FeedInChunks(s, new byte[] { 0x00, 0x41 }.Concat(frame).ToArray());

        AssertFields(s, ("Period", "2"), ("HomeScore", "61"), ("AwayScore", "57"));
        // Bodet's ice hockey message "11" carries no timeouts.
        if (sport != ScoreboardSportBranch.IceHockey) AssertFields(s, ("HomeTimeouts", "2"), ("AwayTimeouts", "1"));
        if (mode == ScoreboardDataSourceMode.BodetProtocol)
        {
            // Handball sends the clock in "01" and the scores in "02"; ice hockey sends both in "11".
            AssertFields(s, ("Time", "6:04"), ("ClockState", "Running"), ("Horn", "0"));
            return;
        }
        // Volleyball reads the 4 and 3 as sets won rather than fouls and shows per-set scores. Set
        // 4 stays empty.
        if (sport == ScoreboardSportBranch.Volleyball)
            AssertFields(s, ("HomeSets", "4"), ("AwaySets", "3"), ("Set1Score", "25-22"), ("Set3Score", "25-19"), ("Set4Score", ""));
        else
            AssertFields(s, ("Time", "6:04"), ("ShotClock", "23"), ("HomeFouls", "4"), ("AwayFouls", "3"));
        // Handball also carries penalty timers. Only one penalty per side is filled, so
        // HomePenalty2 is empty and HomePenalties is "1".
        if (sport == ScoreboardSportBranch.Handball)
            AssertFields(s, ("HomePenalty1", "1:42"), ("AwayPenalty1", "0:55"), ("HomePenalty2", ""), ("HomePenalties", "1"));

        // The hex form shown in LastRawPacket reads back to the same frame.
        var t = Service(ScoreboardDataSourceMode.StramatelProtocol, sport);
        // The second service uses the same mode for every row, including rows whose frames come
        // from the other builder, so the hex text alone must be enough to rebuild the same fields.
        Assert.True(t.ParseManualPacketString(s.LastRawPacket));
        Assert.Equal(s.GetActiveFieldsDictionary(), t.GetActiveFieldsDictionary());
    }

    [Theory]
    [InlineData(ScoreboardDataSourceMode.Binary40Basketball, "Binary40 Basketball")]
    [InlineData(ScoreboardDataSourceMode.StramatelProtocol, "Stramatel")]
    public void AutoDetectLocksAfterThreeFrames(ScoreboardDataSourceMode kind, string name)
    {
        var s = Service(ScoreboardDataSourceMode.CustomAutoProtocol);
        byte[] Frame(int home) => kind == ScoreboardDataSourceMode.Binary40Basketball
            ? Binary40(" 4:10", home, 30)
            : ScoreboardProtocolService.BuildStramatel54Frame(ScoreboardSportBranch.Basketball, 4, 10, 12, 2, home, 30, 1, 1, 1, 1);
        long before = s.ReceivedPacketsCount;

        // Two whole frames in one read are not enough to lock the detection: no name is reported
        // and nothing is counted yet. The count uses Frame(0).Length, which works because the
        // frame length does not depend on the score.
        s.ProcessIncomingRawBytes(Frame(60).Concat(Frame(61)).ToArray(), 2 * Frame(0).Length);
        Assert.Equal("", s.DetectedSubProtocolName);
        Assert.Equal(before, s.ReceivedPacketsCount);

        var third = Frame(62);
        s.ProcessIncomingRawBytes(third, third.Length);
        Assert.Equal(name, s.DetectedSubProtocolName);
        // Once the third frame locks the detection, all three frames are counted. The fields show
        // the last frame, home 62.
        Assert.Equal(before + 3, s.ReceivedPacketsCount);
        AssertFields(s, ("HomeScore", "62"), ("AwayScore", "30"), ("Time", "4:10"));
    }

    /// <summary>
    /// Fixed-width fields keep each value at a fixed offset. For example, ("9:47", 78, 74, 14, 4)
    /// gives STX, "T 9:47H 78A 74S14P4", ETX, which is 21 characters.
    /// </summary>
    private static string UnknownFrame(string clock, int home, int away, int shot, int period) =>
        $"\u0002T{clock,5}H{home,3}A{away,3}S{shot,2}P{period}\u0003";

    [Fact]
    public void CustomRulesLearnedFromKnownValuesReadTheNextFrames()
    {
        var s = Service(ScoreboardDataSourceMode.CustomAutoProtocol);
        // No custom rules exist yet, so the unknown frame is refused.
        Assert.False(s.ParseManualPacketString(UnknownFrame("9:47", 78, 74, 14, 4)));

        // Learning looks at the last frame received, the one just refused, and searches it for
        // each known value.
        var (learned, ambiguous) = s.LearnCustomRulesFromKnownValues(new Dictionary<string, string>
        {
            ["Time"] = "9:47", ["HomeScore"] = "78", ["AwayScore"] = "74", ["ShotClock"] = "14", ["Period"] = "4"
        });

        // The digit 4 appears at several offsets ("9:47", "74" and after P), so Period is
        // ambiguous and is not learned. The other four fields are learned.
        Assert.Equal((4, 1), (learned, ambiguous));
        Assert.Equal(1, s.LastLearnAmbiguousCount);
        Assert.False(s.CustomRules.ContainsKey("Period"));
        // The learned offsets also read a frame with other values, including "10:02", which fills
        // all five clock characters.
        Assert.True(s.ParseManualPacketString(UnknownFrame("10:02", 101, 9, 8, 4)));
        AssertFields(s, ("Time", "10:02"), ("HomeScore", "101"), ("AwayScore", "9"), ("ShotClock", "8"));

        // A live stream of the unknown frames: the frame period is found and the rules apply
        // to the last whole frame once the probe gives up on the known protocols.
        var stream = new StringBuilder();
        // 200 frames with the clock counting up from 0:00. The last one, i = 199, has clock 199/60
        // = 3 and 199%60 = 19, so "3:19", with home 199 and away 1.
        for (int i = 0; i < 200; i++) stream.Append(UnknownFrame($"{i / 60}:{i % 60:D2}", i, 200 - i, 24, 2));
        // Latin1 maps each character to one byte, so byte offsets match character positions.
        var bytes = Encoding.Latin1.GetBytes(stream.ToString());
        s.ProcessIncomingRawBytes(bytes, bytes.Length);
        AssertFields(s, ("Time", "3:19"), ("HomeScore", "199"), ("AwayScore", "1"), ("ShotClock", "24"));

        s.ResetCustomRules();
        Assert.Empty(s.CustomRules);
        // After the reset, the same kind of frame is refused again.
        Assert.False(s.ParseManualPacketString(UnknownFrame("1:00", 1, 2, 3, 1)));
    }

    /// <summary>
    /// AsciiBytes reads bytes 4 to 6, " 42", as "42". BinaryInt reads 0x01 0x2C at offset 2 as
    /// 0x012C = 300. BcdBytes reads 0x01 0x27 as the digits 0127 and shows "127". DelimitedToken
    /// takes token 2 of "09:47;78;74;14", which is "74".
    /// </summary>
    [Theory]
    [InlineData(CustomFieldExtractMode.AsciiBytes, 4, 3, "\u0002ABC 42XYZ", "42")]
    [InlineData(CustomFieldExtractMode.BinaryInt, 2, 2, "\u0002\u0010\u0001\u002C\u0003", "300")]
    [InlineData(CustomFieldExtractMode.BcdBytes, 1, 2, "\u0002\u0001\u0027\u0003", "127")]
    [InlineData(CustomFieldExtractMode.DelimitedToken, 2, 1, "09:47;78;74;14", "74")]
    public void ManualCustomRuleReadsEachExtractMode(CustomFieldExtractMode mode, int offset, int length, string frame, string expected)
    {
        var s = Service(ScoreboardDataSourceMode.CustomAutoProtocol);
        s.SetManualCustomRule("HomeScore", offset, length, mode);
        // The bytes go straight to the custom parser as one whole frame, without stream framing.
        Assert.True(s.ParseCustomOrAutoFrame(Encoding.Latin1.GetBytes(frame)));
        AssertFields(s, ("HomeScore", expected));
    }

    [Theory]
    [InlineData(ScoreboardDataSourceMode.Binary40Basketball, 2, "6")]
    [InlineData(ScoreboardDataSourceMode.Ascii26Protocol, 2, "78")]
    [InlineData(ScoreboardDataSourceMode.FibaJsonProtocol, 1, "54")]
    [InlineData(ScoreboardDataSourceMode.StramatelProtocol, 2, "89")]
    [InlineData(ScoreboardDataSourceMode.BodetProtocol, 2, "92")]
    [InlineData(ScoreboardDataSourceMode.DaktronicsProtocol, 2, "89")]
    [InlineData(ScoreboardDataSourceMode.SwissTimingProtocol, 2, "89")]
    [InlineData(ScoreboardDataSourceMode.CustomAutoProtocol, 2, "78")]
    public void PresetSampleFillsTheFieldsAndItsRawTextParsesManually(ScoreboardDataSourceMode mode, int preset, string homeScore)
    {
        var s = Service(mode);
        long before = s.ReceivedPacketsCount;
        s.LoadPresetSample(preset);
        // Loading a preset must count as a received packet.
        Assert.True(s.ReceivedPacketsCount > before);
        AssertFields(s, ("HomeScore", homeScore));

        // The raw text shown for the last packet goes back in through the manual entry box.
        var t = Service(mode);
        Assert.True(t.ParseManualPacketString(s.LastRawPacket));
        // Matching raw text shows that re-entering the displayed packet reproduces the same
        // display form.
        Assert.Equal(s.LastRawPacket, t.LastRawPacket);
    }

    [Theory]
    [InlineData(ScoreboardDataSourceMode.Binary40Basketball, "2:05")]
    [InlineData(ScoreboardDataSourceMode.Ascii26Protocol, "02:05")]
    [InlineData(ScoreboardDataSourceMode.FibaJsonProtocol, "02:05")]
    [InlineData(ScoreboardDataSourceMode.StramatelProtocol, "2:05")]
    [InlineData(ScoreboardDataSourceMode.CustomAutoProtocol, "2:05")]
    public void SimulationStateMovesTheClock(ScoreboardDataSourceMode mode, string time)
    {
        var s = Service(mode);
        // 125 seconds is 2 minutes 5 seconds. Some modes show "2:05" and others pad it to "02:05",
        // as the rows show.
        s.UpdateSimulationState(125, 14, 50, 40, 2, "HOME", "AWAY");
        AssertFields(s, ("Time", time), ("HomeScore", "50"), ("AwayScore", "40"));
    }

    [Fact]
    public void ConfigExportImportRoundTrips()
    {
        var s = Service(ScoreboardDataSourceMode.StramatelProtocol, ScoreboardSportBranch.IceHockey);
        s.TransportType = ProtocolTransportType.UdpListener;
        s.NetworkHost = "127.0.0.1";
        s.NetworkPort = 4555;
        s.ComPortName = "/dev/ttyUSB3";
        s.BaudRate = 38400;
        s.SerialAutoBaud = true;
        s.SerialAssertRts = false;
        s.Binary40Config.VerifyXorChecksum = true;
        s.AsciiConfig.HideShotClockWhenAA = false;
        s.FibaConfig.IncludePlayerRosters = false;
        s.SetManualCustomRule("HomeScore", 7, 3, CustomFieldExtractMode.BcdBytes);
        s.ActiveFields.First(f => f.Key == "Time").VmixFieldName = "Clock.Text";
        // The settings cover transport, serial, each parser's options, a manual custom rule and an
        // output field name, so the comparison below exercises every section.
        var exported = s.ExportConfigToJsonNode().ToJsonString();

        var t = new ScoreboardProtocolService();
        // Import reads the settings from a "protocol_config" property, so the export is wrapped in
        // that object first.
        using var doc = JsonDocument.Parse(new JsonObject { ["protocol_config"] = JsonNode.Parse(exported) }.ToJsonString());
        t.ImportConfigFromJsonElement(doc.RootElement);

        // Comparing serialized text checks that every setting survives, in the same order.
        Assert.Equal(exported, t.ExportConfigToJsonNode().ToJsonString());
    }
}
