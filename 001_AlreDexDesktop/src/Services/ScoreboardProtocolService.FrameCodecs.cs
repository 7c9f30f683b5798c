/*
 * Holds the byte helpers the scoreboard parsers share, and the codecs for four wire formats: a
 * Binary40 frame builder, and a reader and a writer each for ASCII 26, FIBA JSON and the Stramatel
 * 54-byte frame. Every parser checks the input first, then calls RecordRawFrame, then sets fields
 * through SetFieldValue, then raises FieldsUpdated once. Input that fails the checks changes no
 * state. RecordRawFrame keeps the raw bytes that custom-rule learning later reads from
 * _lastRawFrameBytes. Each Build method lays out the same positions its parser reads, so builder
 * output can be fed back through the parser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlreDex.Desktop.Services;

public partial class ScoreboardProtocolService : IDisposable
{
    // ==========================================
    // Shared helpers
    // ==========================================

    /// <summary>
    /// Reads hex text ("F8 33 20", "F8-33-20" or "F83320") into bytes. Every token must be hex
    /// digits in pairs, so raw frame text fails here and the caller reads it as Latin-1 instead.
    /// </summary>
    private static bool TryParseHexByteString(string text, int minBytes, out byte[] bytes)
    {
        // Every failure path hands back an empty array, never null.
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(text)) return false;
        var result = new List<byte>();
        // "F8-33-20" splits into three tokens. "F83320" stays one token and is read two digits at
        // a time below.
        foreach (var token in text.Split(new[] { ' ', '-', ',', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // An odd-length token such as "F8 3" cannot be whole bytes, so the whole text is
            // rejected.
            if (token.Length % 2 != 0) return false;
            for (int i = 0; i < token.Length; i += 2)
            {
                // AllowHexSpecifier takes bare hex digits only. A "0x" prefix or any letter past F
                // fails, so ordinary words reject the text.
                if (!byte.TryParse(token.AsSpan(i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var b)) return false;
                result.Add(b);
            }
        }
        // A minBytes of zero or less still needs one byte. ParseStramatelFromHexOrBytes passes
        // StramatelFrameLength, so shorter hex text is read as Latin-1 characters instead.
        if (result.Count < Math.Max(1, minBytes)) return false;
        bytes = result.ToArray();
        return true;
    }

    /// <summary>Writes text left-aligned into a fixed field, cut to length and padded with spaces.</summary>
    private static void WriteFixedAscii(byte[] buf, int offset, int length, string text)
    {
        // A null text fills the field with spaces. Text longer than length is cut: "123456" in a
        // 5-byte field writes "12345".
        text ??= "";
        // The cast keeps only the low byte of each char, so non-Latin-1 characters do not
        // round-trip.
        for (int i = 0; i < length; i++)
            buf[offset + i] = i < text.Length ? (byte)text[i] : (byte)' ';
    }

    /// <summary>
    /// Binary40 bytes 30 and 37: ' ' or '0' no bonus, '1'/'2' bonus level, and the same plus 8
    /// ('8', '9', ':') when the team also has possession.
    /// </summary>
    private static void DecodeBonusAndPossessionByte(byte value, bool asSymbol, out string bonus, out bool possession)
    {
        int level = 0;
        possession = false;
        // '8', '9' and ':' are consecutive bytes, so value - '8' gives 0, 1 or 2. '9' means
        // possession with bonus 1.
        if (value >= '8' && value <= ':')
        {
            possession = true;
            level = value - '8';
        }
        else if (value >= '0' && value <= '2')
        {
            // Any byte outside '0'-'2' and '8'-':' leaves level 0 and no possession, and that
            // includes ' ' and '3'-'7'.
            level = value - '0';
        }
        // Level 2 gives "●●" as a symbol and "2" otherwise. Level 0 gives "" as a symbol and "0"
        // otherwise.
        bonus = asSymbol ? new string('●', level) : level.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Packet bookkeeping every parser shares: count, raw copy and its text form.</summary>
    private void RecordRawFrame(byte[] frame, string text)
    {
        // Learning reads this array, so each parser records the frame before any SetFieldValue
        // call.
        _lastRawFrameBytes = frame;
        LastRawPacket = text;
        ReceivedPacketsCount++;
    }

    /// <summary>
    /// Uppercase and space-separated: {248, 13} becomes "F8 0D".
    /// </summary>
    private static string ToHexText(IEnumerable<byte> bytes) => string.Join(" ", bytes.Select(x => x.ToString("X2")));

    // ==========================================
    // PROTOCOL: Binary40 Basketball builder
    // ==========================================

    /// <summary>Builds the 40-byte frame ParseBinary40BasketballFrame reads; byte 39 is the XOR of bytes 0-38.</summary>
    public static byte[] BuildBinary40BasketballFrame(
        string gameClock, string shotClock, char timeCharacter, string timeoutClock, string period,
        int homeScore, string homeFouls, int homeBonus, bool homePossession, int homeTimeouts,
        int awayScore, string awayFouls, int awayBonus, bool awayPossession, int awayTimeouts,
        bool shotClockHorn, bool horn)
    {
        var f = new byte[40];
        // Every byte not written below stays an ASCII space, so blank fields read as blank on the
        // receiving side.
        Array.Fill(f, (byte)' ');
        // The fixed header occupies bytes 0-5. Only bytes 6 and 8 carry the two horn flags.
        f[0] = 0x02; f[1] = 0x00; f[2] = 0x24; f[3] = 0x01; f[4] = 0x06; f[5] = (byte)'B';
        f[6] = (byte)(shotClockHorn ? '8' : '0'); f[7] = (byte)'0';
        f[8] = (byte)(horn ? '8' : '0'); f[9] = (byte)'0';
        // PadLeft right-aligns before WriteFixedAscii cuts from the left, so "9:47" becomes "
        // 9:47".
        WriteFixedAscii(f, 10, 5, (gameClock ?? "").PadLeft(5));
        // A shot clock with tenths ("4.2") is sent as its two digits with '.' in byte 17.
        var shot = shotClock ?? "";
        // "4.2" goes in as "42" in bytes 15-16 with '.' in byte 17. "24" writes "24" and leaves
        // byte 17 a space.
        if (shot.Contains('.'))
        {
            WriteFixedAscii(f, 15, 2, shot.Replace(".", "").PadLeft(2));
            f[17] = (byte)'.';
        }
        else
        {
            WriteFixedAscii(f, 15, 2, shot.PadLeft(2));
        }
        f[18] = (byte)timeCharacter;
        WriteFixedAscii(f, 19, 5, (timeoutClock ?? "").PadLeft(5));
        // The period is one character, so "10" is sent as "1".
        WriteFixedAscii(f, 24, 1, string.IsNullOrEmpty(period) ? " " : period);
        // Scores are clamped to three characters: 1234 is sent as "999", and -3 is sent as "  0".
        WriteFixedAscii(f, 25, 3, Math.Clamp(homeScore, 0, 999).ToString().PadLeft(3));
        WriteFixedAscii(f, 28, 2, (homeFouls ?? "").PadLeft(2));
        f[30] = EncodeBonusAndPossession(homeBonus, homePossession);
        // Clamping keeps '0' + timeouts a single ASCII digit. A value of 12 is sent as '9'.
        f[31] = (byte)('0' + Math.Clamp(homeTimeouts, 0, 9));
        WriteFixedAscii(f, 32, 3, Math.Clamp(awayScore, 0, 999).ToString().PadLeft(3));
        WriteFixedAscii(f, 35, 2, (awayFouls ?? "").PadLeft(2));
        f[37] = EncodeBonusAndPossession(awayBonus, awayPossession);
        f[38] = (byte)('0' + Math.Clamp(awayTimeouts, 0, 9));
        // The checksum XORs bytes 0-38 after every other byte is final. Writing any byte after
        // this loop would leave byte 39 wrong.
        byte cs = 0;
        for (int i = 0; i < 39; i++) cs ^= f[i];
        f[39] = cs;
        return f;
    }

    private static byte EncodeBonusAndPossession(int bonus, bool possession)
    {
        // Bonus is clamped to 0-2. With possession, level 2 encodes as ':', which
        // DecodeBonusAndPossessionByte maps back to possession with level 2.
        int level = Math.Clamp(bonus, 0, 2);
        if (possession) return (byte)('8' + level);
        // No bonus and no possession is sent as ' ', which the decoder also reads as level 0.
        return level == 0 ? (byte)' ' : (byte)('0' + level);
    }

    // ==========================================
    // PROTOCOL: ASCII 26
    // ==========================================
    // ":" mode(1) '0' horn(1) time(4) homeScore(3) homeFouls(2) 'A' homeTO(1)
    //     awayScore(3) awayFouls(2) 'A' awayTO(1) period(2) shotClock(2, "AA" = off)
    // Modes H and T carry MM:SS, I and V carry SS.d (seconds then tenths); H and I are the
    // running clock, T and V the stopped one. ":RE" alone resets the board.

    private static bool IsPlausibleAscii26Frame(string frame)
    {
        // A frame passes only at exactly 26 characters, starting with ':' and then a letter. The
        // mode letter itself is not restricted here.
        if (frame == null || frame.Length != 26 || frame[0] != ':' || !char.IsLetter(frame[1])) return false;
        // Indexes 13 and 20 (the 'A' separators) and 24-25 (the shot clock, which may be "AA") are
        // left unchecked. Every other position must be a digit or a space.
        foreach (int i in new[] { 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 14, 15, 16, 17, 18, 19, 21, 22, 23 })
        {
            if (frame[i] != ' ' && !char.IsDigit(frame[i])) return false;
        }
        return true;
    }

    public bool ParseAscii26Frame(string frame)
    {
        if (string.IsNullOrEmpty(frame)) return false;
        // Only CR and LF are stripped, so a serial line ending does not break the length check,
        // while padding spaces inside the frame stay in place.
        frame = frame.Trim('\r', '\n');
        if (frame.Equals(":RE", StringComparison.OrdinalIgnoreCase))
        {
            // The reset frame is recorded and counted like any other packet, even though it is
            // only 3 bytes long.
            RecordRawFrame(Encoding.ASCII.GetBytes(frame), frame);
            foreach (var key in new[] { "HomeScore", "AwayScore", "HomeFouls", "AwayFouls", "HomeTimeouts", "AwayTimeouts", "Horn" })
                SetFieldValue(key, "0");
            SetFieldValue("Time", "00:00");
            SetFieldValue("ShotClock", "");
            SetFieldValue("Period", "1");
            // The held timeout values are reset too, so a blinking digit after the reset holds "0"
            // and not a pre-reset value.
            _lastNonEmptyHomeTimeout = "0";
            _lastNonEmptyAwayTimeout = "0";
            FieldsUpdated?.Invoke();
            return true;
        }
        if (!IsPlausibleAscii26Frame(frame)) return false;

        RecordRawFrame(Encoding.ASCII.GetBytes(frame), frame);
        var cfg = AsciiConfig;
        // The mode is upper-cased for the tests below, while TimerMode keeps the raw first two
        // characters, for example ":h".
        char mode = char.ToUpperInvariant(frame[1]);
        SetFieldValue("TimerMode", frame[..2]);
        // Only T and V read as stopped. Any other letter, including unknown ones, reads as
        // Running.
        SetFieldValue("ClockState", mode is 'T' or 'V' ? "Stopped" : "Running");
        SetFieldValue("Horn", frame[3] == '1' ? "1" : "0");

        string hi = frame.Substring(4, 2), lo = frame.Substring(6, 2);
        string time;
        if (mode is 'I' or 'V')
        {
            // Only lo[0] is used as tenths. With hi "45" and lo "3 ", the dot form is "45.3" after
            // FormatNumericField handles "45"; without the option it is "00:45".
            time = cfg.FormatLastMinuteWithDot
                ? $"{FormatNumericField(hi.Trim(), true, "0")}.{lo[0]}"
                : $"00:{hi}";
        }
        else
        {
            // With the option off, minutes pass through raw, so "09" and "47" give "09:47".
            var minutes = cfg.TrimLeadingZeroOnMinutes ? FormatNumericField(hi.Trim(), true, "0") : hi;
            time = $"{minutes}:{lo}";
        }
        SetFieldValue("Time", time);

        // Scores follow the config's trim flag, while fouls below always pass true.
        SetFieldValue("HomeScore", FormatNumericField(frame.Substring(8, 3).Trim(), cfg.TrimLeadingZerosOnScores, "0"));
        SetFieldValue("AwayScore", FormatNumericField(frame.Substring(15, 3).Trim(), cfg.TrimLeadingZerosOnScores, "0"));
        SetFieldValue("HomeFouls", FormatNumericField(frame.Substring(11, 2).Trim(), true, "0"));
        SetFieldValue("AwayFouls", FormatNumericField(frame.Substring(18, 2).Trim(), true, "0"));

        // A blank timeout digit is the board blinking it; with the option on the last value holds.
        string homeTo = frame[14].ToString().Trim(), awayTo = frame[21].ToString().Trim();
        // The last digit is remembered even with the option off, so turning it on later has a
        // value to hold.
        if (homeTo.Length > 0) _lastNonEmptyHomeTimeout = homeTo;
        else if (cfg.HoldTimeoutValueOnBlink) homeTo = _lastNonEmptyHomeTimeout;
        if (awayTo.Length > 0) _lastNonEmptyAwayTimeout = awayTo;
        else if (cfg.HoldTimeoutValueOnBlink) awayTo = _lastNonEmptyAwayTimeout;
        SetFieldValue("HomeTimeouts", homeTo);
        SetFieldValue("AwayTimeouts", awayTo);

        // A blank period gives "" here. The ordinal then needs a positive number: 1 → "1st", 12 →
        // "12th", 22 → "22nd", 113 → "113th".
        var period = FormatNumericField(frame.Substring(22, 2).Trim(), true, "");
        if (cfg.FormatPeriodWithOrdinal && int.TryParse(period, out int p) && p > 0)
        {
            period += (p % 100) is 11 or 12 or 13 ? "th" : (p % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        }
        SetFieldValue("Period", period);

        // "AA" matches in any case. With HideShotClockWhenAA it becomes "", otherwise the raw text
        // such as "aa" is shown.
        var shot = frame.Substring(24, 2);
        SetFieldValue("ShotClock", shot.Equals("AA", StringComparison.OrdinalIgnoreCase)
            ? (cfg.HideShotClockWhenAA ? "" : shot)
            : FormatNumericField(shot.Trim(), true, ""));

        FieldsUpdated?.Invoke();
        return true;
    }

    public static string BuildAscii26Frame(string timerMode, bool horn, int minutes, int seconds,
        int homeScore, int homeFouls, int homeTimeouts, int awayScore, int awayFouls, int awayTimeouts,
        int period, int? shotClock)
    {
        // "H" becomes ":H" and null becomes ":H". A bare ":" is padded to ":H" by PadRight below.
        var mode = string.IsNullOrEmpty(timerMode) ? ":H" : (timerMode[0] == ':' ? timerMode : ":" + timerMode);
        var sb = new StringBuilder(26);
        // Only the first two characters are taken, so ":IX" writes ":I".
        sb.Append(mode.PadRight(2, 'H'), 0, 2);
        sb.Append('0').Append(horn ? '1' : '0');
        sb.Append(Math.Clamp(minutes, 0, 99).ToString("D2")).Append(Math.Clamp(seconds, 0, 99).ToString("D2"));
        sb.Append(Math.Clamp(homeScore, 0, 999).ToString("D3")).Append(Math.Clamp(homeFouls, 0, 99).ToString("D2"));
        // The 'A' separators land at indexes 13 and 20, the two positions IsPlausibleAscii26Frame
        // skips.
        sb.Append('A').Append(Math.Clamp(homeTimeouts, 0, 9));
        sb.Append(Math.Clamp(awayScore, 0, 999).ToString("D3")).Append(Math.Clamp(awayFouls, 0, 99).ToString("D2"));
        sb.Append('A').Append(Math.Clamp(awayTimeouts, 0, 9));
        sb.Append(Math.Clamp(period, 0, 99).ToString("D2"));
        // A null shot clock writes "AA", which the parser shows as "" or "AA" depending on
        // HideShotClockWhenAA. The total is always 26 characters.
        sb.Append(shotClock.HasValue ? Math.Clamp(shotClock.Value, 0, 99).ToString("D2") : "AA");
        return sb.ToString();
    }

    // ==========================================
    // PROTOCOL: FIBA JSON
    // ==========================================

    // Match id and token/session keys are replaced in LastRawPacket (not "possession_arrow",
    // which only contains the letters); the raw bytes keep them.
    private static readonly Regex FibaSecretPattern = new(
        "\"(match_?id|[A-Za-z_]*(?:token|(?<!pos)session)[A-Za-z_]*)\"\\s*:\\s*(\"(?:[^\"\\\\]|\\\\.)*\"|-?[0-9.]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public bool ParseFibaJsonPacket(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            // Malformed JSON throws JsonException and ends in the catch, with nothing recorded. A
            // non-object root also returns before RecordRawFrame.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            var cfg = FibaConfig;

            // The stored bytes keep the full JSON. Only the display text is masked: "matchId":1234
            // becomes "matchId":"***".
            RecordRawFrame(Encoding.UTF8.GetBytes(json), FibaSecretPattern.Replace(json.Trim(), "\"$1\":\"***\""));

            // A missing object leaves a default JsonElement whose ValueKind is Undefined, so the
            // local Int returns its fallback instead of throwing.
            root.TryGetProperty("timer", out var timer);
            root.TryGetProperty("shotclock_timer", out var shot);
            root.TryGetProperty("timeout_timer", out var timeout);
            int Int(JsonElement parent, string name, int fallback) =>
                parent.ValueKind == JsonValueKind.Object ? ExtractInt(parent, name, fallback) : fallback;

            int clockMs = Int(timer, "timer_clock", 0);
            int timeoutMs = Int(timeout, "timer_clock", 0);
            // When the option is on, a running timeout clock replaces the game time. The timeout
            // clock is always shown without tenths.
            var time = FormatMillisecondsClock(clockMs, cfg.ShowTenthsInLastMinute);
            if (cfg.UseTimeoutClockInMainTimeWhenActive && timeoutMs > 0)
                time = FormatMillisecondsClock(timeoutMs, false);
            SetFieldValue("Time", time);
            SetFieldValue("TimerState", Int(timer, "timer_state", 0).ToString());
            SetFieldValue("TimerType", Int(timer, "timer_type", 0).ToString());

            int shotMs = Int(shot, "timer_clock", 0);
            // The state defaults to 1, so a packet without shotclock_timer shows "0" rather than
            // hiding the shot clock.
            int shotState = Int(shot, "timer_state", 1);
            SetFieldValue("ShotClockState", shotState.ToString());
            SetFieldValue("ShotClock", cfg.HideShotClockWhenStateZero && shotState == 0 ? "" : FormatShotClockMilliseconds(shotMs, cfg.ShowShotClockTenthsUnder5Sec));
            SetFieldValue("TimeoutClock", FormatMillisecondsClock(timeoutMs, false));
            SetFieldValue("TimeoutType", Int(timeout, "timer_type", 0).ToString());

            SetFieldValue("Period", ExtractInt(root, "period", 0).ToString());
            SetFieldValue("Possession", ExtractInt(root, "possession_arrow", 0).ToString());

            if (root.TryGetProperty("teams", out var teams) && teams.ValueKind == JsonValueKind.Array)
            {
                // The first array entry is Home and the second is Away; further entries are
                // ignored. The counter advances before the type check, so a non-object first entry
                // still leaves the second as Away.
                int t = 0;
                foreach (var team in teams.EnumerateArray().Take(2))
                {
                    var side = t++ == 0 ? "Home" : "Away";
                    if (team.ValueKind != JsonValueKind.Object) continue;
                    SetFieldValue(side + "Name", ExtractString(team, "teamname_long", ""));
                    SetFieldValue(side + "ShortName", ExtractString(team, "teamname_short", ""));
                    SetFieldValue(side + "Score", ExtractInt(team, "score", 0).ToString());
                    SetFieldValue(side + "Fouls", ExtractInt(team, "fouls", 0).ToString());
                    SetFieldValue(side + "Timeouts", ExtractInt(team, "timeouts", 0).ToString());
                    if (cfg.IncludePlayerRosters && team.TryGetProperty("players", out var players) && players.ValueKind == JsonValueKind.Array)
                    {
                        int i = 0;
                        // The slot number follows the array position even when a non-object player
                        // is skipped. At most 12 slots are filled.
                        foreach (var player in players.EnumerateArray().Take(12))
                        {
                            i++;
                            if (player.ValueKind != JsonValueKind.Object) continue;
                            SetFieldValue($"{side}Player{i}_No", ExtractString(player, "player_number", ""));
                            SetFieldValue($"{side}Player{i}_Name", ExtractString(player, "player_name", ""));
                            SetFieldValue($"{side}Player{i}_Points", ExtractInt(player, "player_points", 0).ToString());
                            SetFieldValue($"{side}Player{i}_Fouls", ExtractInt(player, "player_fouls", 0).ToString());
                        }
                    }
                }
            }

            FieldsUpdated?.Invoke();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Below 5 s with tenths on: "4.2"; otherwise whole seconds rounded up.</summary>
    private static string FormatShotClockMilliseconds(int ms, bool tenthsUnder5Sec)
    {
        // A zero or negative time shows "0", never "-1" or "0.0".
        if (ms <= 0) return "0";
        // Tenths are truncated: 4230 ms gives 4230/1000 = 4 and 4230%1000/100 = 2, so "4.2".
        if (tenthsUnder5Sec && ms < 5000) return $"{ms / 1000}.{ms % 1000 / 100}";
        // Whole seconds round up: 4230 ms gives "5", 23001 gives "24", and 24000 gives "24".
        return ((int)Math.Ceiling(ms / 1000.0)).ToString();
    }

    private static JsonObject BuildFibaTimer(int clockMs, int state, int type) =>
        new() { ["timer_clock"] = clockMs, ["timer_state"] = state, ["timer_type"] = type };

    private static JsonObject BuildFibaTeam(string name, string shortName, int score, int fouls, int timeouts, JsonArray players) =>
        new()
        {
            ["teamname_long"] = name, ["teamname_short"] = shortName,
            ["score"] = score, ["fouls"] = fouls, ["timeouts"] = timeouts, ["players"] = players
        };

    /// <summary>
    /// The sample's matchId and session_token keys match FibaSecretPattern, so they show as "***"
    /// once parsed. Each team gets five players.
    /// </summary>
    public static string BuildSampleFibaJsonPacket(int clockMs, int shotClockMs, int period, int homeScore, int awayScore,
        int homeFouls, int awayFouls, int homeTimeouts, int awayTimeouts, int possession, string homeName, string awayName)
    {
        JsonArray Players(char team, int numberStep, int pointsStep, int foulsShift)
        {
            var list = new JsonArray();
            for (int i = 1; i <= 5; i++)
            {
                list.Add(new JsonObject
                {
                    ["player_number"] = (i * numberStep + (team == 'B' ? 1 : 0)).ToString(),
                    ["player_name"] = $"Oyuncu {team}{i}",
                    ["player_points"] = i * pointsStep,
                    ["player_fouls"] = (i + foulsShift) % 4
                });
            }
            return list;
        }
        // Takes the first word as the short name: "Home Team" gives "Home", and null gives "".
        string Short(string name) => (name ?? "").Trim().Split(' ')[0];

        var root = new JsonObject
        {
            ["matchId"] = "sample-match-0001",
            ["session_token"] = "sample-session-token",
            ["period"] = period,
            ["possession_arrow"] = possession,
            ["timer"] = BuildFibaTimer(clockMs, 1, 1),
            ["shotclock_timer"] = BuildFibaTimer(shotClockMs, 1, 0),
            ["timeout_timer"] = BuildFibaTimer(0, 0, 0),
            ["teams"] = new JsonArray(
                BuildFibaTeam(homeName ?? "", Short(homeName), homeScore, homeFouls, homeTimeouts, Players('A', 3, 4, 0)),
                BuildFibaTeam(awayName ?? "", Short(awayName), awayScore, awayFouls, awayTimeouts, Players('B', 2, 3, 1)))
        };
        return root.ToJsonString();
    }

    /// <summary>The inverse of ParseFibaJsonPacket: the current field values as one line of FIBA JSON.</summary>
    public static string BuildFibaJsonFromFields(IReadOnlyDictionary<string, string> fields)
    {
        // Missing keys and null values both read as "", so every lookup below has a value.
        string Get(string key) => fields != null && fields.TryGetValue(key, out var v) && v != null ? v.Trim() : "";
        // Keeps only digits before parsing: "3rd" gives 3, "-5" gives 5, "4.2" gives 42, and ""
        // gives the fallback.
        int Int(string key, int fallback) =>
            int.TryParse(new string(Get(key).Where(char.IsDigit).ToArray()), out var n) ? n : fallback;

        // A numeric TimerState wins. Otherwise a ClockState starting with "Stopped" gives 2, and
        // anything else, including empty, gives 1.
        int timerState = int.TryParse(Get("TimerState"), out var ts)
            ? ts
            : Get("ClockState").StartsWith("Stopped", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        var shot = Get("ShotClock");
        // Without a stored state, an empty shot clock writes state 0 and any shot text writes
        // state 1.
        int shotState = int.TryParse(Get("ShotClockState"), out var ss) ? ss : (shot.Length == 0 ? 0 : 1);

        JsonArray Players(string side)
        {
            var list = new JsonArray();
            // The roster ends at the first missing _No key, so a gap at slot 3 drops slots 4-12 as
            // well.
            for (int i = 1; i <= 12 && fields != null && fields.ContainsKey($"{side}Player{i}_No"); i++)
            {
                list.Add(new JsonObject
                {
                    ["player_number"] = Get($"{side}Player{i}_No"),
                    ["player_name"] = Get($"{side}Player{i}_Name"),
                    ["player_points"] = Int($"{side}Player{i}_Points", 0),
                    ["player_fouls"] = Int($"{side}Player{i}_Fouls", 0)
                });
            }
            return list;
        }

        var root = new JsonObject
        {
            ["period"] = Int("Period", 0),
            ["possession_arrow"] = Int("Possession", 0),
            ["timer"] = BuildFibaTimer(ParseClockStringToMilliseconds(Get("Time")), timerState, Int("TimerType", 0)),
            ["shotclock_timer"] = BuildFibaTimer(ParseClockStringToMilliseconds(shot), shotState, 0),
            ["timeout_timer"] = BuildFibaTimer(ParseClockStringToMilliseconds(Get("TimeoutClock")), 0, Int("TimeoutType", 0)),
            ["teams"] = new JsonArray(
                BuildFibaTeam(Get("HomeName"), Get("HomeShortName"), Int("HomeScore", 0), Int("HomeFouls", 0), Int("HomeTimeouts", 0), Players("Home")),
                BuildFibaTeam(Get("AwayName"), Get("AwayShortName"), Int("AwayScore", 0), Int("AwayFouls", 0), Int("AwayTimeouts", 0), Players("Away")))
        };
        return root.ToJsonString();
    }

    // ==========================================
    // PROTOCOL: Stramatel 54-byte frame
    // ==========================================

    public bool ParseStramatelFromHexOrBytes(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return false;
        // Hex shorter than a whole frame is not taken as hex; the text is then searched as Latin-1
        // bytes.
        var bytes = TryParseHexByteString(raw, StramatelFrameLength, out var hex) ? hex : Encoding.Latin1.GetBytes(raw);
        // The frame may sit after noise: the first 0xF8 that starts a whole frame is read.
        for (int start = 0; start + StramatelFrameLength <= bytes.Length; start++)
        {
            // The first start that has 248 with 13 exactly StramatelFrameLength - 1 bytes later is
            // parsed, and no later frame is looked at.
            if (bytes[start] == 248 && bytes[start + StramatelFrameLength - 1] == 13)
                return ParseStramatel54Frame(bytes.Skip(start).Take(StramatelFrameLength).ToArray());
        }
        return false;
    }

    public bool ParseStramatel54Frame(byte[] frame)
    {
        // Longer input is allowed, but only the first StramatelFrameLength bytes are kept and
        // recorded.
        if (frame == null || frame.Length < StramatelFrameLength || frame[0] != 248 || frame[StramatelFrameLength - 1] != 13) return false;
        var f = frame.Take(StramatelFrameLength).ToArray();
        RecordRawFrame(f, ToHexText(f));
        string Text(int start, int count) => Encoding.Latin1.GetString(f, start, count).Trim();
        // Four blank bytes give "". Otherwise spaces in the seconds become zeros, so seconds bytes
        // " 5" read "05".
        string Clock(int start) =>
            Text(start, 4).Length == 0 ? "" : $"{FormatNumericField(Text(start, 2), true, "0")}:{Encoding.Latin1.GetString(f, start + 2, 2).Replace(' ', '0')}";

        // Period and both timeout counts sit at the same bytes in every layout byte 1 selects.
        SetFieldValue("Period", Text(14, 1));
        SetFieldValue("HomeTimeouts", Text(17, 1));
        SetFieldValue("AwayTimeouts", Text(18, 1));

        if (f[1] is 54 or 57)
        {
            // Volleyball / tennis: points at 4-7, sets won at 8-9, set scores from 21 in fours.
            SetFieldValue("HomeScore", FormatNumericField(Text(4, 2), true, "0"));
            SetFieldValue("AwayScore", FormatNumericField(Text(6, 2), true, "0"));
            SetFieldValue("HomeSets", Text(8, 1));
            SetFieldValue("AwaySets", Text(9, 1));
            for (int set = 1; set <= 5; set++)
            {
                // Set 1 starts at byte 21 and set 5 at byte 37, with two home digits then two away
                // digits in each group.
                int at = 21 + (set - 1) * 4;
                SetFieldValue($"Set{set}Score", FormatDaktronicsSetScore(
                    FormatNumericField(Text(at, 2), true, ""), FormatNumericField(Text(at + 2, 2), true, "")));
            }
        }
        else
        {
            SetFieldValue("Time", Clock(4));
            SetFieldValue("HomeScore", FormatNumericField(Text(8, 3), true, "0"));
            SetFieldValue("AwayScore", FormatNumericField(Text(11, 3), true, "0"));
            SetFieldValue("HomeFouls", Text(15, 1));
            SetFieldValue("AwayFouls", Text(16, 1));
            // The timeout clock and shot clock are passed through as trimmed raw text, with no
            // number formatting.
            SetFieldValue("TimeoutClock", Text(46, 2));
            SetFieldValue("ShotClock", Text(48, 2));
            if (f[1] == 53)
            {
                // Handball / football / ice hockey: penalty timers (mmss) at 20-27 and 32-39.
                SetFieldValue("HomePenalty1", Clock(20));
                SetFieldValue("HomePenalty2", Clock(24));
                SetFieldValue("AwayPenalty1", Clock(32));
                SetFieldValue("AwayPenalty2", Clock(36));
                // Counts the non-blank penalty timers per team, giving 0, 1 or 2.
                SetFieldValue("HomePenalties", new[] { Clock(20), Clock(24) }.Count(c => c.Length > 0).ToString());
                SetFieldValue("AwayPenalties", new[] { Clock(32), Clock(36) }.Count(c => c.Length > 0).ToString());
            }
            else
            {
                // Byte 20 '0' reads as Running and any other byte as Stopped. The penalty layout
                // above sets no ClockState.
                SetFieldValue("ClockState", f[20] == '0' ? "Running" : "Stopped");
            }
        }

        FieldsUpdated?.Invoke();
        return true;
    }
}
