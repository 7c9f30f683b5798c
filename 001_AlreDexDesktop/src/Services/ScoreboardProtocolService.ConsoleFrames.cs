/*
 * Turns serial bytes into scoreboard field updates, and field values into outgoing frames, for the
 * Stramatel, BODET, Daktronics and Swiss Timing families, plus two fixed-width formats that
 * auto-detection can lock onto. Each Consume method works on the shared _binaryBuffer. It drops
 * bytes before a start marker, cuts out complete frames and passes them to a parser. When a frame
 * is still incomplete it returns, so a later call can resume with more bytes. Parsers store the
 * raw bytes, count the packet, write fields through SetFieldValue and raise FieldsUpdated.
 * Daktronics also keeps state across packets in _daktronicsTable, which ResetAutoDetection blanks
 * along with the auto-detection lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlreDex.Desktop.Services;

public partial class ScoreboardProtocolService : IDisposable
{
    // Protocol core: decode (serial feed → field updates) and encode
    // (field values → outgoing frame) for the scoreboard families:
    //
    //   Stramatel — 54-byte 0xF8..CR frame, byte 1 selects the sport layout.
    //   BODET — 01 7F 02 'G' <ASCII message> 03 <checksum>, the first two
    //   message characters select the message type.
    //   Daktronics Real-Time Data — 0x16 ... 0x17 packets written into a
    //   2048-char table that is then mapped to fields per sport.
    //   Swiss Timing — 27-byte STX 'D' ... ETX frame with XOR checksum.
    //
    // In Auto mode the buffer is probed once for these signatures
    // (ConsumeAutoOrCustomFrames); if none is recognized the custom rules apply.

    private void ConsumeStramatelFrames()
    {
        // Each pass either extracts one frame or drops bytes. It returns when no start byte
        // remains or the frame at the front is still incomplete.
        while (true)
        {
            var start = _binaryBuffer.IndexOf((byte)248);
            // Without a start byte nothing in the buffer can become a frame, so everything is
            // discarded.
            if (start < 0) { _binaryBuffer.Clear(); return; }
            // Leading noise is dropped so the frame starts at index 0, which makes buffer indexes
            // equal frame offsets.
            if (start > 0) _binaryBuffer.RemoveRange(0, start);
            var cr = _binaryBuffer.IndexOf((byte)13);
            if (cr < 0)
            {
                // If no CR has arrived but the buffer already exceeds the maximum frame length,
                // this start byte cannot begin a valid frame. Removing it lets the next pass find
                // a later 0xF8. Otherwise the method waits for more bytes.
                if (_binaryBuffer.Count > MaxStramatelFrameLength) { _binaryBuffer.RemoveAt(0); continue; }
                return;
            }
            // The length includes the CR: a CR at index 53 gives 54.
            var length = cr + 1;
            // A CR that lies too far from the start byte means the 0xF8 was noise, so only that
            // byte is dropped and the search repeats.
            if (length > MaxStramatelFrameLength) { _binaryBuffer.RemoveAt(0); continue; }
            var f = _binaryBuffer.Take(length).ToArray(); _binaryBuffer.RemoveRange(0, length);
            // Frames of any other length are removed from the buffer but not parsed.
            if (length == StramatelFrameLength) ParseStramatel54Frame(f);
        }
    }

    // Stramatel 54-byte frame: 0xF8 <layout> ... CR. Layout 54 = volleyball, 57 = tennis,
    // 53 = handball/football/ice hockey, 51 = all other sports.
    public static byte[] BuildStramatel54Frame(
        ScoreboardSportBranch sport, int mins, int secs, int shotClock, int period, int homeScore, int awayScore,
        int homeFouls, int awayFouls, int homeTo, int awayTo)
    {
        // Every position the code does not write stays an ASCII space.
        var f = new byte[StramatelFrameLength]; for (int i = 0; i < StramatelFrameLength; i++) f[i] = (byte)' ';
        f[0] = 248; f[1] = sport == ScoreboardSportBranch.Volleyball ? (byte)54 : (sport is ScoreboardSportBranch.Handball or ScoreboardSportBranch.Football or ScoreboardSportBranch.IceHockey ? (byte)53 : (sport == ScoreboardSportBranch.Tennis ? (byte)57 : (byte)51)); f[3] = (byte)'0';
        // Period is clamped to one digit: 12 becomes '9' and 0 becomes '1'.
        f[14] = (byte)('0' + Math.Clamp(period, 1, 9));
        f[17] = (byte)('0' + Math.Clamp(homeTo, 0, 9)); f[18] = (byte)('0' + Math.Clamp(awayTo, 0, 9));
        // Layouts 54 and 57 put scores at 4..7 and fouls at 8..9, and carry no clock or shot
        // clock, so mins, secs and shotClock go unused here.
        if (f[1] is 54 or 57) {
            WriteFixedAscii(f, 4, 2, Math.Clamp(homeScore, 0, 99).ToString().PadLeft(2, ' '));
            WriteFixedAscii(f, 6, 2, Math.Clamp(awayScore, 0, 99).ToString().PadLeft(2, ' '));
            f[8] = (byte)('0' + Math.Clamp(homeFouls, 0, 9)); f[9] = (byte)('0' + Math.Clamp(awayFouls, 0, 9));
            // These three fixed 4-character texts at offsets 21, 25 and 29 are written whatever
            // the inputs are.
            WriteFixedAscii(f, 21, 4, "2522"); WriteFixedAscii(f, 25, 4, "2125"); WriteFixedAscii(f, 29, 4, "2519");
        } else {
            // Minutes are right-aligned in two characters (5 becomes " 5"); seconds are
            // zero-padded (7 becomes "07").
            WriteFixedAscii(f, 4, 2, Math.Clamp(mins, 0, 99).ToString().PadLeft(2, ' '));
            WriteFixedAscii(f, 6, 2, Math.Clamp(secs, 0, 59).ToString("D2"));
            // Scores are right-aligned in three characters: 42 becomes " 42".
            WriteFixedAscii(f, 8, 3, Math.Clamp(homeScore, 0, 999).ToString().PadLeft(3, ' '));
            WriteFixedAscii(f, 11, 3, Math.Clamp(awayScore, 0, 999).ToString().PadLeft(3, ' '));
            f[15] = (byte)('0' + Math.Clamp(homeFouls, 0, 9)); f[16] = (byte)('0' + Math.Clamp(awayFouls, 0, 9));
            // Offset 20 is '0' for layout 51. For layout 53 it is overwritten by the fixed " 142"
            // at 20..23, and " 055" is written at 32..35.
            f[20] = (byte)'0'; if (f[1] == 53) {
                WriteFixedAscii(f, 20, 4, " 142");
                WriteFixedAscii(f, 32, 4, " 055");
            }
            WriteFixedAscii(f, 48, 2, Math.Clamp(shotClock, 0, 99).ToString().PadLeft(2, ' '));
        }
        // CR ends the frame at its last byte.
        f[53] = 13; return f;
    }

    /// <summary>
    /// The text is first tried as a hex byte string. If that fails, each character is taken as one
    /// Latin1 byte.
    /// </summary>
    public bool ParseBodetFromHexOrBytes(string rawInput) => TryParseHexByteString(rawInput, 8, out var bytes) ? ParseBodetFrame(bytes) : ParseBodetFrame(Encoding.Latin1.GetBytes(rawInput));

    /// <summary>
    /// Scans the whole array and applies every frame found. After a valid frame it jumps past that
    /// frame; otherwise it moves on by one byte. It returns true if at least one frame was applied,
    /// and false for null or empty input.
    /// </summary>
    public bool ParseBodetFrame(byte[] b)
    {
        if (b == null) return false;
        var parsed = false;
        for (int start = 0; start < b.Length;) {
            if (TryReadBodetFrame(b, start, out var length, out var m)) {
                ApplyBodetFrame(b.Skip(start).Take(length).ToArray(), m);
                parsed = true;
                start += length;
            } else start++;
        }
        return parsed;
    }

    /// <summary>
    /// Expected layout: SOH at start, one byte, STX at start+2, one unchecked byte, the message
    /// from start+4, then ETX and one checksum byte.
    /// </summary>
    private static bool TryReadBodetFrame(IReadOnlyList<byte> b, int start, out int length, out string message)
    {
        length = 0;
        message = "";
        // The smallest frame, with an empty message, needs six bytes from start. Fewer bytes than
        // that fail at once.
        if (start + 5 >= b.Count || b[start] != 0x01 || b[start + 2] != 0x02) return false;
        var etx = -1;
        // The ETX search starts after the four header bytes and is limited to MaxBodetFrameLength
        // bytes from start.
        for (int i = start + 4; i < b.Count && i < start + MaxBodetFrameLength; i++) {
            if (b[i] == 0x03) {
                etx = i;
                break;
            }
        }
        // An ETX with no byte after it means the checksum has not arrived yet.
        if (etx < 0 || etx + 1 >= b.Count) return false;
        var checksum = 0;
        // XOR runs from the byte after SOH through ETX. It is then masked to 7 bits and lifted
        // into the printable range: 0x95 becomes 0x15, which becomes 0x35.
        for (int i = start + 1; i <= etx; i++) checksum ^= b[i];
        checksum &= 0x7F;
        if (checksum < 0x20) checksum += 0x20;
        if (checksum != b[etx + 1]) return false;
        // Message length is etx - start - 4; it is empty when ETX sits at start+4.
        var chars = new char[etx - start - 4];
        for (int i = 0; i < chars.Length; i++) chars[i] = (char)b[start + 4 + i];
        message = new string(chars);
        // The length runs from SOH through the checksum byte.
        length = etx - start + 2;
        return true;
    }

    private void ApplyBodetFrame(byte[] frame, string m)
    {
        _lastRawFrameBytes = frame;
        // Two uppercase hex digits per byte, joined by spaces.
        LastRawPacket = string.Join(" ", frame.Select(x => x.ToString("X2")));
        // Returns an empty string when the range runs past the message, and trims padding
        // otherwise.
        string Slice(int start, int count) => start + count > m.Length ? "" : m.Substring(start, count).Trim();
        void Score(int home, int away)
        {
            SetFieldValue("HomeScore", FormatNumericField(Slice(home, 3), true, "0"));
            SetFieldValue("AwayScore", FormatNumericField(Slice(away, 3), true, "0"));
        }
        // Status character m[2]: bit 0x02 set means stopped. Bit 0x04 means horn on for "18" (true
        // is passed) but horn off for "01" and "11". The time is either "ss.t" when m[6] is 'D',
        // or minutes and seconds: " 507" gives "5:07".
        void Clock(bool hornOnWhenSet)
        {
            var status = m[2];
            SetFieldValue("ClockState", (status & 0x02) != 0 ? "Stopped" : "Running");
            var horn = (status & 0x04) != 0;
            SetFieldValue("Horn", horn == hornOnWhenSet ? "1" : "0");
            SetFieldValue("Time", m.Length > 7 && m[6] == 'D' ? $"{Slice(4,2)}.{m[7]}" : Slice(4,2) + ":" + Slice(6,2));
        }
        // A frame is counted even when its message is too short or of an unknown type.
        ReceivedPacketsCount++;
        // Messages shorter than three characters set no fields and raise no FieldsUpdated. Unknown
        // types still raise it.
        if (m.Length < 3) return;
        switch (m.Substring(0, 2))
        {
            // Each case first checks the length that its highest index needs; a message that is
            // too short changes nothing.
            case "18": if (m.Length < 13) break; Clock(true); SetFieldValue("HomeTimeouts", Slice(8,1)); SetFieldValue("AwayTimeouts", Slice(9,1)); SetFieldValue("Period",Slice(12,1)); break;
            // Tenths time: characters 2..3 and 4, so "59" and '3' give "59.3".
            case "36": if (m.Length < 5) break; SetFieldValue("Time", $"{m.Substring(2,2).Trim()}.{m[4]}"); break;
            case "30": if (m.Length < 9) break; Score(3,6); break;
            case "31": if (m.Length < 7) break; SetFieldValue("HomeFouls", Slice(3,2)); SetFieldValue("AwayFouls", Slice(5,2)); break;
            case "19": if (m.Length < 7) break; SetFieldValue("TimeoutClock",Slice(5,2)); break;
            // Bit 0x08 blanks the shot clock and bit 0x10 shows tenths from m[3] and m[4].
            // Otherwise two digits at offset 3 are used; the 0x80 status that BuildBodetFrame
            // sends sets neither bit.
            case "50": if (m.Length < 5) break;
                       if ((m[2] & 0x08) != 0) SetFieldValue("ShotClock", "");
                       else if ((m[2] & 0x10) != 0) SetFieldValue("ShotClock", $"{m[3]}.{m[4]}");
                       else SetFieldValue("ShotClock",Slice(3,2)); break;
            // Same as "18" but with the opposite horn polarity and the period at offset 10 instead
            // of 12.
            case "01": if (m.Length < 11) break; Clock(false); SetFieldValue("HomeTimeouts",Slice(8,1)); SetFieldValue("AwayTimeouts",Slice(9,1)); SetFieldValue("Period",Slice(10,1)); break;
            // Score offsets here are one character later than in "30".
            case "02": if (m.Length < 10) break; Score(4,7); break;
            case "11": if (m.Length >= 15) { Clock(false); Score(8,11); SetFieldValue("Period",Slice(14,1)); } break;
        }
        FieldsUpdated?.Invoke();
    }

    private void ConsumeBodetFrames()
    {
        // Looks for ETX from index 4 (or from the end when the buffer is shorter) and needs a
        // checksum byte after it.
        bool HasCompleteEtx()
        {
            var etx = _binaryBuffer.IndexOf((byte)0x03, Math.Min(4, _binaryBuffer.Count));
            return etx >= 0 && etx + 1 < _binaryBuffer.Count;
        }
        while (true)
        {
            var start = _binaryBuffer.IndexOf((byte)0x01);
            if (start < 0) { _binaryBuffer.Clear(); return; }
            if (start > 0) _binaryBuffer.RemoveRange(0, start);
            // A complete frame at the front is removed, applied, and scanning continues.
            if (TryReadBodetFrame(_binaryBuffer, 0, out var length, out var message))
            {
                var frame = _binaryBuffer.Take(length).ToArray();
                _binaryBuffer.RemoveRange(0, length);
                ApplyBodetFrame(frame, message);
                continue;
            }
            // The method waits only while the buffer is below the maximum length, byte 2 is STX or
            // not yet present, and no ETX with a checksum byte is present. Otherwise this SOH
            // cannot start a readable frame and is dropped. For example, 01 7F 05 is dropped
            // because byte 2 is not STX.
            if (!(_binaryBuffer.Count >= MaxBodetFrameLength || (_binaryBuffer.Count >= 3 && _binaryBuffer[2] != 0x02)) && !HasCompleteEtx()) return;
            _binaryBuffer.RemoveAt(0);
        }
    }

    /// <summary>
    /// Uses the same checksum rule as TryReadBodetFrame: XOR from index 1 through ETX, masked to 7
    /// bits and lifted to at least 0x20.
    /// </summary>
    private static byte[] BuildBodetMessage(string message)
    {
        var f = new List<byte> { 0x01, 0x7F, 0x02, (byte)'G' };
        f.AddRange(Encoding.Latin1.GetBytes(message));
        f.Add(0x03);
        var checksum = 0;
        for (int i = 1; i < f.Count; i++) checksum ^= f[i];
        checksum &= 0x7F; if (checksum < 0x20) checksum += 0x20;
        f.Add((byte)checksum);
        return f.ToArray();
    }

    public static byte[] BuildBodetFrame(
        ScoreboardSportBranch sport, int mins, int secs, int shotClock, int period, int homeScore, int awayScore,
        int homeFouls, int awayFouls, int homeTo, int awayTo)
    {
        // Minutes are padded to width 2 and seconds to two digits: 5 and 7 give " 507", which
        // matches the Slice(4,2) and Slice(6,2) reads.
        var time = $"{Math.Clamp(mins, 0, 99),2}{Math.Clamp(secs, 0, 59):D2}";
        var home = $"{Math.Clamp(homeScore, 0, 999),3}";
        var away = $"{Math.Clamp(awayScore, 0, 999),3}";
        var messages = new List<string>();
        if (sport is ScoreboardSportBranch.Handball or ScoreboardSportBranch.Football)
        {
            // Character 0x84 fills the status byte: the stopped bit is clear, and bit 0x04, which
            // the "01" and "11" messages read as horn off, is set. Latin1 then encodes it as a
            // single 0x84 byte. The "02" score message carries the same status character.
            messages.Add($"01{(char)0x84}4{time}{homeTo}{awayTo}{period}");
            messages.Add($"02{(char)0x84}4{home}{away}");
        }
        else if (sport == ScoreboardSportBranch.IceHockey)
        {
            // Ice hockey sends one "11" message with clock, scores at offsets 8 and 11, and period
            // at 14; fouls, timeouts and shot clock go unused.
            messages.Add($"11{(char)0x84}7{time}{home}{away}{period}");
        }
        else
        {
            // "18" reads bit 0x04 set as horn on, so its status character 0x80 leaves it clear.
            messages.Add($"18{(char)0x80}5{time}{homeTo}{awayTo}  {period} ");
            // The '5' fills offset 2, so the scores land at offsets 3 and 6, where the "30" case
            // reads them.
            messages.Add($"305{home}{away}");
            // Fouls are width 2 at offsets 3 and 5; the trailing spaces pad the message.
            messages.Add($"315{homeFouls,2}{awayFouls,2}   ");
            // Status 0x80 sets neither 0x08 nor 0x10, so the reader takes the two-digit value at
            // offset 3.
            messages.Add($"50{(char)0x80}{Math.Clamp(shotClock, 0, 99),2}");
        }
        // Each message is framed on its own and the frames are joined into one byte array.
        return messages.SelectMany(BuildBodetMessage).ToArray();
    }

    private static char[] NewDaktronicsTable()
    {
        var table = new char[DaktronicsTableSize];
        Array.Fill(table, ' ');
        return table;
    }

    public bool ParseDaktronicsFromHexOrBytes(string rawInput) => TryParseHexByteString(rawInput, 8, out var bytes) ? ParseDaktronicsRtdFrame(bytes) : ParseDaktronicsRtdFrame(Encoding.Latin1.GetBytes(rawInput));

    /// <summary>
    /// Scans like ParseBodetFrame: it applies every readable packet and returns true if at least
    /// one was applied.
    /// </summary>
    public bool ParseDaktronicsRtdFrame(byte[] b)
    {
        if (b == null) return false;
        var parsed = false;
        for (int start = 0; start < b.Length;) {
            if (TryReadDaktronicsPacket(b, start, out var length, out var position, out var text)) {
                ApplyDaktronicsPacket(b.Skip(start).Take(length).ToArray(), position, text);
                parsed = true;
                start += length;
            } else start++;
        }
        return parsed;
    }

    /// <summary>
    /// A packet starts with SYN 0x16 and ends at the first ETB 0x17 within
    /// MaxDaktronicsPacketLength bytes. The first SOH, STX and EOT seen along the way are recorded.
    /// </summary>
    private static bool TryReadDaktronicsPacket(IReadOnlyList<byte> b, int start, out int length, out int position, out string text)
    {
        length = 0; position = 0; text = "";
        if (start >= b.Count || b[start] != 0x16) return false;
        var etb = -1;
        var soh = -1;
        var stx = -1;
        var positionEot = -1;
        for (int i = start + 1; i < b.Count && i < start + MaxDaktronicsPacketLength; i++) {
            var value = b[i];
            if (value == 0x17) {
                etb = i;
                break;
            }
            if (value == 0x01 && soh < 0) soh = i;
            else if (value == 0x02 && stx < 0) stx = i;
            else if (value == 0x04 && positionEot < 0) positionEot = i;
        }
        // ETB and SOH must both be present, with an EOT after the SOH.
        if (etb < 0 || soh < 0 || positionEot < 0 || positionEot <= soh) return false;
        // STX counts only when it lies between SOH and EOT. Without it the position field runs up
        // to EOT and the packet carries no text.
        var payloadEnd = stx > soh && stx < positionEot ? stx : positionEot;
        var positionField = new StringBuilder();
        for (int i = soh + 1; i < payloadEnd; i++) {
            if (b[i] == 4) break;
            positionField.Append((char)b[i]);
        }
        var field = positionField.ToString();
        // Only the last four characters give the position: "0042100107" gives 107.
        // NumberStyles.None rejects signs and spaces.
        if (field.Length < 4 || !int.TryParse(field[^4..], NumberStyles.None, CultureInfo.InvariantCulture, out position))
            return false;
        var checksum = 0;
        // The sum modulo 256 of SOH through EOT. A second accepted value also adds the SYN byte.
        for (int i = soh; i <= positionEot; i++) checksum = (checksum + b[i]) & 0xFF;
        var expected = (checksum + b[start]) & 0xFF;
        var actualText = new StringBuilder();
        for (int i = positionEot + 1; i < etb; i++)
            actualText.Append((char)b[i]);
        var actual = actualText.ToString();
        // The text between EOT and ETB must equal one of the two sums as two uppercase hex digits.
        if (actual != checksum.ToString("X2") && actual != expected.ToString("X2")) return false;
        if (stx > soh && stx < positionEot) {
            var payload = new char[positionEot - stx - 1];
            for (int i = 0; i < payload.Length; i++)
                payload[i] = (char)b[stx + 1 + i];
            text = new string(payload);
        }
        // The length runs from SYN through ETB.
        length = etb - start + 1;
        return true;
    }

    private void ApplyDaktronicsPacket(byte[] packet, int position, string text)
    {
        _lastRawFrameBytes = packet;
        LastRawPacket = string.Join(" ", packet.Select(x => x.ToString("X2")));
        ReceivedPacketsCount++;
        // The text overwrites the table from the given position; characters past the table end are
        // dropped.
        for (var i = 0; i < text.Length && position + i < DaktronicsTableSize; i++)
            _daktronicsTable[position + i] = text[i];
        // Every field is read again from the whole table, so a packet that only updates the clock
        // also resends all fields that earlier packets wrote.
        ApplyDaktronicsFields();
        FieldsUpdated?.Invoke();
    }

    private void ApplyDaktronicsFields()
    {
        // Item numbers are 1-based: item 108 reads from index 107, where BuildDaktronicsRtdFrame
        // writes the home score.
        string Item(int item, int length) => new string(_daktronicsTable, item - 1, length).Trim();
        void Set(string key, int item, int length) => SetFieldValue(key, Item(item, length));
        void Number(string key, int item, int length) =>
            SetFieldValue(key, FormatNumericField(Item(item, length), true, "0"));

        Set("Time", 1, 5);
        // Indexes 27 and 29 are items 28 and 30.
        SetFieldValue("ClockState", _daktronicsTable[27] == 's' ? "Stopped" : "Running");
        SetFieldValue("Horn", _daktronicsTable[29] == 'h' ? "1" : "0");
        Number("HomeScore", 108, 4);
        Number("AwayScore", 112, 4);
        Number("HomeTimeouts", 122, 2);
        Number("AwayTimeouts", 130, 2);
        Set("Period", 142, 2);
        // The mapping follows the configured SportBranch. Sports with no case here get only the
        // common fields above.
        switch (SportBranch)
        {
            case ScoreboardSportBranch.Basketball:
                Set("ShotClock", 201, 8);
                Number("HomeFouls", 236, 2);
                Number("AwayFouls", 238, 2);
                break;
            case ScoreboardSportBranch.IceHockey:
                Set("ShotClock", 201, 8);
                Set("HomePenalty1", 228, 8);
                Set("HomePenalty2", 238, 8);
                Set("AwayPenalty1", 288, 8);
                Set("AwayPenalty2", 298, 8);
                break;
            case ScoreboardSportBranch.Volleyball:
                Number("HomeSets", 215, 2);
                Number("AwaySets", 217, 2);
                // A non-blank character at index 200 marks the home server and one at index 207
                // the away server; "0" means neither.
                SetFieldValue("Server", _daktronicsTable[200] != ' ' ? "1" : _daktronicsTable[207] != ' ' ? "2" : "0");
                // Set n reads home at item 222+2(n-1) and away at 242+2(n-1): set 3 uses items 226
                // and 246.
                for (var set = 1; set <= 5; set++)
                    SetFieldValue($"Set{set}Score", FormatDaktronicsSetScore(
                        Item(222 + ((set - 1) * 2), 2), Item(242 + ((set - 1) * 2), 2)));
                break;
            case ScoreboardSportBranch.Tennis:
                Number("HomeSets", 232, 2);
                Number("AwaySets", 246, 2);
                SetFieldValue("Server", _daktronicsTable[200] != ' ' ? "1" : _daktronicsTable[207] != ' ' ? "2" : "0");
                // Tennis uses the same pattern from items 234 and 248: set 3 uses 238 and 252.
                for (var set = 1; set <= 5; set++)
                    SetFieldValue($"Set{set}Score", FormatDaktronicsSetScore(
                        Item(234 + ((set - 1) * 2), 2), Item(248 + ((set - 1) * 2), 2)));
                break;
        }
    }

    /// <summary>
    /// Both sides blank gives an empty string; one blank side becomes "0", so "6" and "" give
    /// "6-0".
    /// </summary>
    private static string FormatDaktronicsSetScore(string home, string away) =>
        home.Length == 0 && away.Length == 0 ? "" : (home.Length == 0 ? "0" : home) + "-" + (away.Length == 0 ? "0" : away);

    private void ConsumeDaktronicsPackets()
    {
        while (true)
        {
            var start = _binaryBuffer.IndexOf((byte)0x16);
            if (start < 0) { _binaryBuffer.Clear(); return; }
            if (start > 0) _binaryBuffer.RemoveRange(0, start);
            if (TryReadDaktronicsPacket(_binaryBuffer, 0, out var length, out var position, out var text))
            {
                var packet = _binaryBuffer.Take(length).ToArray();
                _binaryBuffer.RemoveRange(0, length);
                ApplyDaktronicsPacket(packet, position, text);
                continue;
            }
            // If an ETB exists anywhere, or the buffer has reached the maximum length, the packet
            // at the front is taken as unreadable and its SYN is dropped for a rescan. Otherwise
            // the method waits for more bytes.
            if (_binaryBuffer.IndexOf((byte)0x17) >= 0 || _binaryBuffer.Count >= MaxDaktronicsPacketLength) _binaryBuffer.RemoveAt(0);
            else return;
        }
    }

    /// <summary>
    /// Writes SOH, "004210" plus the position in four digits (107 gives "0107"), STX, the text and
    /// EOT. Then comes the SOH..EOT checksum in two hex digits, without the SYN, and finally ETB.
    /// </summary>
    private static byte[] BuildDaktronicsPacket(int position, string text)
    {
        var packet = new List<byte> { 0x01 };
        packet.AddRange(Encoding.ASCII.GetBytes($"004210{position:D4}"));
        packet.Add(0x02);
        packet.AddRange(Encoding.ASCII.GetBytes(text));
        packet.Add(0x04);
        var checksum = packet.Aggregate(0, (total, value) => (total + value) & 0xFF);
        var output = new List<byte> { 0x16 };
        output.AddRange(packet);
        output.AddRange(Encoding.ASCII.GetBytes(checksum.ToString("X2")));
        output.Add(0x17);
        return output.ToArray();
    }

    public static byte[] BuildDaktronicsRtdFrame(
        ScoreboardSportBranch sport, string clockText, string shotClockText, int period,
        int homeScore, int awayScore, int homeFouls, int awayFouls, int homeTo, int awayTo)
    {
        // Positions are 0-based table indexes that match the 1-based items in
        // ApplyDaktronicsFields. For example, 107 fills items 108 and 112 with two 4-wide scores,
        // and 141 fills the period at item 142.
        var packets = new List<byte[]>
        {
            BuildDaktronicsPacket(0, (clockText ?? "").PadRight(5)),
            BuildDaktronicsPacket(107, $"{homeScore,4}{awayScore,4}"),
            BuildDaktronicsPacket(121, $"{homeTo,2}"),
            BuildDaktronicsPacket(129, $"{awayTo,2}"),
            BuildDaktronicsPacket(141, $"{period,2}"),
        };
        if (sport is ScoreboardSportBranch.Basketball or ScoreboardSportBranch.IceHockey)
            packets.Add(BuildDaktronicsPacket(200, (shotClockText ?? "").PadRight(8)));
        if (sport == ScoreboardSportBranch.Basketball)
            packets.Add(BuildDaktronicsPacket(235, $"{homeFouls,2}{awayFouls,2}"));
        return packets.SelectMany(p => p).ToArray();
    }

    public bool ParseSwissTimingFromHexOrBytes(string rawInput) => TryParseHexByteString(rawInput, SwissMainFrameLength, out var bytes)
        ? ParseSwissTimingFrame(bytes) : ParseSwissTimingFrame(Encoding.Latin1.GetBytes(rawInput));

    /// <summary>
    /// Only the first valid 27-byte frame found is applied, and the method then returns true. Later
    /// frames in the array are ignored. Null input, or input too short to hold a frame, returns
    /// false.
    /// </summary>
    public bool ParseSwissTimingFrame(byte[] b)
    {
        if (b == null) return false;
        for (int start = 0; start + SwissMainFrameLength <= b.Length; start++)
        {
            if (!IsValidSwissMainFrame(b, start)) continue;
            var f = b.Skip(start).Take(SwissMainFrameLength).ToArray(); _lastRawFrameBytes = f;
            LastRawPacket = string.Join(" ", f.Select(x => x.ToString("X2")));
            string Text(int start, int count) => Encoding.ASCII.GetString(f, start, count).Trim();
            ReceivedPacketsCount++;
            // Five characters, such as " 5:07", trimmed to "5:07".
            SetFieldValue("Time", Text(2, 5));
            SetFieldValue("HomeScore", FormatNumericField(Text(7, 3), true, "0"));
            SetFieldValue("AwayScore", FormatNumericField(Text(10, 3), true, "0"));
            SetFieldValue("HomeFouls", Text(13, 1));
            SetFieldValue("AwayFouls", Text(14, 1));
            SetFieldValue("HomeTimeouts", Text(15, 1));
            SetFieldValue("AwayTimeouts", Text(16, 1));
            SetFieldValue("Period", Text(17, 1));
            // Only '1' at offset 19 means running; any other byte reads as stopped.
            SetFieldValue("ClockState", f[19] == '1' ? "Running" : "Stopped");
            SetFieldValue("TimeoutClock", Text(21, 2));
            SetFieldValue("ShotClock", Text(23, 2));
            FieldsUpdated?.Invoke();
            return true;
        }
        return false;
    }

    private static bool IsValidSwissMainFrame(IReadOnlyList<byte> b, int start)
    {
        // Needs STX at 0, 'D' at 1 and ETX at 25. The XOR of bytes 0..25, including STX, must
        // equal byte 26, with no 7-bit masking.
        if (start + SwissMainFrameLength > b.Count || b[start] != 2 || b[start + 1] != (byte)'D' ||
            b[start + 25] != 3) return false;
        var checksum = 0;
        for (var i = 0; i <= 25; i++) checksum ^= b[start + i];
        return checksum == b[start + 26];
    }

    private void ConsumeSwissFrames()
    {
        while (true)
        {
            var start = _binaryBuffer.IndexOf((byte)2);
            if (start < 0) { _binaryBuffer.Clear(); return; }
            if (start > 0) _binaryBuffer.RemoveRange(0, start);
            var etx = _binaryBuffer.IndexOf((byte)3);
            // Without an ETX followed by one more byte the frame is incomplete. A buffer beyond
            // the maximum length drops its STX and rescans.
            if (etx < 0 || etx + 1 >= _binaryBuffer.Count) { if (_binaryBuffer.Count > MaxSwissFrameLength) { _binaryBuffer.RemoveAt(0); continue; } return; }
            // The frame ends one byte after the first ETX, so ETX at 25 gives 27.
            var length = etx + 2;
            var f = _binaryBuffer.Take(length).ToArray(); _binaryBuffer.RemoveRange(0, length);
            // Frames of other lengths are discarded, and a 27-byte one must still pass
            // IsValidSwissMainFrame.
            if (length == SwissMainFrameLength) ParseSwissTimingFrame(f);
        }
    }
    public static byte[] BuildSwissTimingFrame(int mins, int secs, int shotClock, int period, int homeScore, int awayScore, int homeFouls, int awayFouls, int homeTo, int awayTo)
    {
        var f = new byte[SwissMainFrameLength]; Array.Fill(f, (byte)' ');
        // The time takes five characters, " 5:07" for 5 and 7.
        f[0] = 2; f[1] = (byte)'D'; WriteFixedAscii(f, 2, 5, $"{Math.Clamp(mins, 0, 99),2}:{Math.Clamp(secs, 0, 59):D2}");
        WriteFixedAscii(f, 7, 3, Math.Clamp(homeScore, 0, 999).ToString().PadLeft(3, ' '));
        WriteFixedAscii(f, 10, 3, Math.Clamp(awayScore, 0, 999).ToString().PadLeft(3, ' '));
        f[13] = (byte)('0' + Math.Clamp(homeFouls, 0, 9)); f[14] = (byte)('0' + Math.Clamp(awayFouls, 0, 9));
        f[15] = (byte)('0' + Math.Clamp(homeTo, 0, 9)); f[16] = (byte)('0' + Math.Clamp(awayTo, 0, 9));
        // '1' at offset 19 makes the reader report the clock as running. Offsets 21..22, the
        // timeout clock, stay blank.
        f[17] = (byte)('0' + Math.Clamp(period, 1, 9)); f[18] = (byte)'0'; f[19] = (byte)'1'; f[20] = (byte)'0';
        WriteFixedAscii(f, 23, 2, Math.Clamp(shotClock, 0, 99).ToString().PadLeft(2, ' ')); f[25] = 3;
        var checksum = 0; for (var i = 0; i <= 25; i++) checksum ^= f[i]; f[26] = (byte)checksum;
        return f;
    }

    private void ResetAutoDetection()
    {
        // CameraOcr is the "nothing locked" value: ConsumeAutoOrCustomFrames probes again while
        // the mode equals it.
        _autoLockedMode = ScoreboardDataSourceMode.CameraOcr;
        _autoProbeFinished = false;
        _autoProbeStartTick = 0;
        _unknownFramePeriod = 0;
        _unknownFrameAnchor = Array.Empty<byte>();
        DetectedSubProtocolName = "";
        // Blanking the table keeps Daktronics fields from an earlier source out of the next one.
        Array.Fill(_daktronicsTable, ' ');
    }

    /// <summary>
    /// A locked protocol is consumed directly. Otherwise the buffer is probed until a protocol is
    /// detected, or until the byte or time limit is reached. After that, custom rules handle all
    /// input until ResetAutoDetection runs.
    /// </summary>
    private void ConsumeAutoOrCustomFrames()
    {
        if (_autoLockedMode != ScoreboardDataSourceMode.CameraOcr) { ConsumeLockedProtocol(); return; }
        if (!_autoProbeFinished)
        {
            // A tick of 0 marks a probe that has not started, so the first call records the start
            // time.
            if (_autoProbeStartTick == 0) _autoProbeStartTick = Environment.TickCount64;
            var detected = DetectProtocolInBuffer();
            if (detected != ScoreboardDataSourceMode.CameraOcr) {
                _autoLockedMode = detected;
                DetectedSubProtocolName = GetProtocolDisplayName(detected);
                AppLog.Info($"Protocol recognized: {DetectedSubProtocolName}");
                // The probed bytes are still in the buffer, so they are parsed right away by the
                // detected protocol.
                ConsumeLockedProtocol();
                return;
            }
            // While both the size limit and the time limit remain below their maximums, the bytes
            // stay buffered for the next attempt.
            if (_binaryBuffer.Count < AutoDetectMaxProbeBytes && Environment.TickCount64 - _autoProbeStartTick < AutoDetectMaxProbeMs) return;
            // No detection is tried again after this point until ResetAutoDetection runs.
            _autoProbeFinished = true;
            DetectedSubProtocolName = CustomRules.Count > 0 ? $"Custom ({CustomRules.Count} Rules)" : "";
            AppLog.Info("No known protocol recognized; using custom rules");
        }
        // Also runs in the same call that ended the probe.
        ConsumeUnknownFrames();
    }

    private void ConsumeLockedProtocol()
    {
        switch (_autoLockedMode) {
            case ScoreboardDataSourceMode.StramatelProtocol: ConsumeStramatelFrames(); break;
            case ScoreboardDataSourceMode.BodetProtocol: ConsumeBodetFrames(); break;
            case ScoreboardDataSourceMode.DaktronicsProtocol: ConsumeDaktronicsPackets(); break;
            case ScoreboardDataSourceMode.SwissTimingProtocol: ConsumeSwissFrames(); break;
            case ScoreboardDataSourceMode.Binary40Basketball:
                var offset = 0;
                // Checks each 40-byte window one byte at a time. A plausible frame removes
                // everything up to its end and restarts the scan from index 0.
                while (offset + 40 <= _binaryBuffer.Count)
                {
                    if (!IsPlausibleBinary40Frame(_binaryBuffer, offset)) { offset++; continue; }
                    var f = _binaryBuffer.Skip(offset).Take(40).ToArray();
                    _binaryBuffer.RemoveRange(0, offset + 40);
                    offset = 0;
                    ParseBinary40BasketballFrame(f);
                }
                // A buffer over 2048 bytes with no frame found keeps only its last 80 bytes.
                if (_binaryBuffer.Count > 2048) _binaryBuffer.RemoveRange(0, _binaryBuffer.Count - 80);
                break;
            case ScoreboardDataSourceMode.Ascii26Protocol:
                // Latin1 maps one byte to one character, so string indexes equal buffer indexes.
                var text = Encoding.Latin1.GetString(_binaryBuffer.ToArray()); var done = 0;
                for (var p = text.IndexOf(':'); p >= 0 && p + 26 <= text.Length; p = text.IndexOf(':', p + 1)) {
                    var f = text.Substring(p, 26); if (!IsPlausibleAscii26Frame(f)) continue;
                    // done marks the end of the last parsed frame, and p moves on so the next ':'
                    // search starts right after the frame.
                    ParseAscii26Frame(f); done = p + 26; p += 25;
                }
                // Everything up to the last parsed frame is removed, including skipped bytes
                // before it.
                if (done > 0) _binaryBuffer.RemoveRange(0, done);
                if (_binaryBuffer.Count > 2048) _binaryBuffer.RemoveRange(0, _binaryBuffer.Count - 52);
                break;
            // Nothing is read from the buffer for this mode.
            case ScoreboardDataSourceMode.FibaJsonProtocol: break;
        }
    }
}
