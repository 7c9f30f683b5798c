/*
 * Builds the list of scoreboard fields for the active data-source mode and decodes 40-byte
 * basketball frames into those fields. RebuildProtocolFieldsForCurrentMode clears ActiveFields and
 * re-adds each field through AddField, which keeps any earlier output name and non-blank value for
 * the same key. It then appends sport-branch fields and re-parses LastRawPacket, or a built-in
 * sample, so the values fit the new mode. SetFieldValue and GetActiveFieldsDictionary read and
 * write the entries under _stateLock. Hex text goes through ParseBinary40FromHexOrBytes to
 * ParseBinary40BasketballFrame, which checks structure and the XOR checksum before it writes
 * fields and raises FieldsUpdated.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using libomtnet;

namespace AlreDex.Desktop.Services;

public partial class ScoreboardProtocolService : IDisposable
{
    /// <summary>
    /// Each mode branch adds its fields in display order, then calls AddSportSpecificBranchFields,
    /// then parses LastRawPacket with that mode's parser if its prefix looks like the mode's
    /// format. Otherwise a sample frame is used so the fields show values. If ActiveMode matches no
    /// branch, ActiveFields stays empty.
    /// </summary>
    public void RebuildProtocolFieldsForCurrentMode()
    {
        // Mappings and values are saved, case-insensitively, before the list is cleared, so
        // AddField can restore them by key. ToDictionary throws if two entries share a key
        // ignoring case, so each branch must add every key once.
        var prevMappings = ActiveFields.ToDictionary(f => f.Key, f => f.VmixFieldName, StringComparer.OrdinalIgnoreCase);
        var prevValues = ActiveFields.ToDictionary(f => f.Key, f => f.CurrentValue, StringComparer.OrdinalIgnoreCase);
        ActiveFields.Clear();

        if (ActiveMode == ScoreboardDataSourceMode.Binary40Basketball)
        {
            // The source-spec strings are display text only. The parser reads fixed offsets of its
            // own, so editing a spec here does not change decoding.
            AddField("Time", "Byte 10-14 (Game Time)", "9:30", "Core", prevMappings, prevValues);
            AddField("ShotClock", "Byte 15-17 (Shot Clock + '.')", "4.2", "Core", prevMappings, prevValues);
            AddField("Period", "Byte 24 ('1'-'4' / 'O'=OT)", "1", "Core", prevMappings, prevValues);
            AddField("HomeScore", "Byte 25-27 (Home Score)", "54", "Core", prevMappings, prevValues);
            AddField("AwayScore", "Byte 32-34 (Guest Score)", "35", "Core", prevMappings, prevValues);

            AddField("HomeFouls", "Byte 28-29 ('0'-'4' / 'P')", "2", "Fouls & Bonus", prevMappings, prevValues);
            AddField("AwayFouls", "Byte 35-36 ('0'-'4' / 'P')", "3", "Fouls & Bonus", prevMappings, prevValues);

            AddField("HomeBonus", "Byte 30 (' ' / '1' / '2')", "0", "Fouls & Bonus", prevMappings, prevValues);
            AddField("AwayBonus", "Byte 37 (' ' / '1' / '2')", "0", "Fouls & Bonus", prevMappings, prevValues);

            // Possession is derived from the two per-team flags: 1 for home, 2 for away, 0 for
            // neither. Home wins if both are set.
            AddField("Possession", "Byte 30 & 37 (+8 Bitmask)", "0", "Fouls & Bonus", prevMappings, prevValues);
            AddField("HomePossession", "Byte 30 ('8'/'9'/':')", "0", "Fouls & Bonus", prevMappings, prevValues);
            AddField("AwayPossession", "Byte 37 ('8'/'9'/':')", "0", "Fouls & Bonus", prevMappings, prevValues);

            AddField("HomeTimeouts", "Byte 31 (Home Timeout)", "1", "Timeouts", prevMappings, prevValues);
            AddField("AwayTimeouts", "Byte 38 (Guest Timeout)", "2", "Timeouts", prevMappings, prevValues);
            // An empty default means the field starts blank until a frame or a saved value fills
            // it.
            AddField("TimeoutClock", "Byte 19-23 (Timeout/Break)", "", "Timeouts", prevMappings, prevValues);

            AddField("TimeCharacter", "Byte 18 ('T'/'H'/'G'/'B')", "T", "Status & Horns", prevMappings, prevValues);
            AddField("ShotClockHorn", "Byte 6 ('8' = Active)", "0", "Status & Horns", prevMappings, prevValues);
            AddField("ShotClockLight", "Byte 7 ('8' = Active)", "0", "Status & Horns", prevMappings, prevValues);
            AddField("Horn", "Byte 8 (Game Horn '8'=On)", "0", "Status & Horns", prevMappings, prevValues);
            AddField("GameClockLight", "Byte 9 ('8' = Active)", "0", "Status & Horns", prevMappings, prevValues);
            // The default is a display sample. A frame the parser accepts replaces it with that
            // frame's byte 39.
            AddField("Checksum", "Byte 39 (XOR Checksum)", "2B", "Status & Horns", prevMappings, prevValues);

            AddSportSpecificBranchFields(prevMappings, prevValues);

            // A packet left over from another mode, such as ASCII text or JSON, fails this prefix
            // test and is replaced by the sample, so the parse below has hex bytes to work on.
            if (string.IsNullOrWhiteSpace(LastRawPacket) || !LastRawPacket.StartsWith("02"))
            {
                LastRawPacket = "02 00 24 01 06 42 30 30 30 30 20 39 3A 33 30 34 32 2E 54 20 20 20 20 20 31 20 35 34 20 32 20 31 20 33 35 20 33 20 32 2B";
            }
            // The result is ignored. If the parse returns false, the fields keep the values
            // AddField gave them.
            ParseBinary40FromHexOrBytes(LastRawPacket);
        }
        else if (ActiveMode == ScoreboardDataSourceMode.Ascii26Protocol)
        {
            AddField("Time", "Byte 04-07 (MM:SS / SS.d)", "08:36", "Core", prevMappings, prevValues);
            AddField("ShotClock", "Byte 24-25 (Shot Clock)", "24", "Core", prevMappings, prevValues);
            AddField("HomeScore", "Byte 08-10 (Team A Score)", "10", "Core", prevMappings, prevValues);
            AddField("AwayScore", "Byte 15-17 (Team B Score)", "12", "Core", prevMappings, prevValues);
            AddField("Period", "Byte 22-23 (Period)", "2", "Core", prevMappings, prevValues);
            AddField("HomeFouls", "Byte 11-12 (Team A Fouls)", "4", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayFouls", "Byte 18-19 (Team B Fouls)", "1", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("HomeTimeouts", "Byte 14 (Team A Timeout)", "0", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayTimeouts", "Byte 21 (Team B Timeout)", "1", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("TimerMode", "Byte 00-01 (:H / :I / :T / :V)", ":H", "Status", prevMappings, prevValues);
            AddField("ClockState", "Byte 00-01 (Running / Stopped)", "Running", "Status", prevMappings, prevValues);
            AddField("Horn", "Byte 02-03 (Char 03 = Horn)", "0", "Status", prevMappings, prevValues);

            AddSportSpecificBranchFields(prevMappings, prevValues);

            // Only the leading ':' is checked here. ParseAscii26Frame decides whether the rest is
            // usable.
            if (string.IsNullOrWhiteSpace(LastRawPacket) || !LastRawPacket.StartsWith(":"))
            {
                LastRawPacket = ":H00083601004A001201A10224";
            }
            ParseAscii26Frame(LastRawPacket);
        }
        else if (ActiveMode == ScoreboardDataSourceMode.FibaJsonProtocol)
        {
            AddField("Time", "timer.timer_clock (ms)", "08:36", "Core", prevMappings, prevValues);
            AddField("ShotClock", "shotclock_timer.timer_clock", "18", "Core", prevMappings, prevValues);
            AddField("Period", "period", "4", "Core", prevMappings, prevValues);

            AddField("HomeName", "teams[0].teamname_long", "DRATEBEX SPOR", "Teams", prevMappings, prevValues);
            AddField("HomeShortName", "teams[0].teamname_short", "DRATEBEX", "Teams", prevMappings, prevValues);
            AddField("HomeScore", "teams[0].score", "78", "Core", prevMappings, prevValues);
            AddField("HomeFouls", "teams[0].fouls", "4", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("HomeTimeouts", "teams[0].timeouts", "2", "Fouls & Timeouts", prevMappings, prevValues);

            AddField("AwayName", "teams[1].teamname_long", "ANADOLU SK", "Teams", prevMappings, prevValues);
            AddField("AwayShortName", "teams[1].teamname_short", "ANA", "Teams", prevMappings, prevValues);
            AddField("AwayScore", "teams[1].score", "74", "Core", prevMappings, prevValues);
            AddField("AwayFouls", "teams[1].fouls", "3", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayTimeouts", "teams[1].timeouts", "1", "Fouls & Timeouts", prevMappings, prevValues);

            AddField("Possession", "possession_arrow (0/1/2)", "1", "Status", prevMappings, prevValues);
            AddField("TimerState", "timer.timer_state (1=Run,2=Stop)", "1", "Status", prevMappings, prevValues);
            AddField("TimerType", "timer.timer_type (0..7)", "1", "Status", prevMappings, prevValues);
            AddField("ShotClockState", "shotclock_timer.timer_state", "1", "Status", prevMappings, prevValues);
            AddField("TimeoutClock", "timeout_timer.timer_clock", "00:00", "Status", prevMappings, prevValues);
            AddField("TimeoutType", "timeout_timer.timer_type (0..3)", "0", "Status", prevMappings, prevValues);

            AddSportSpecificBranchFields(prevMappings, prevValues);

            // Roster fields are added only when the FIBA config asks for them. Without it, the
            // feed's player data has no fields to land in.
            if (FibaConfig.IncludePlayerRosters)
            {
                // The count is clamped to 1..12, so 0 becomes 1 and 15 becomes 12. At 12 this adds
                // 48 fields per team, four per player.
                int limit = Math.Clamp(FibaConfig.MaxPlayersPerTeam, 1, 12);
                for (int i = 1; i <= limit; i++)
                {
                    // Keys are 1-based and JSON indexes 0-based, so HomePlayer1_No maps to
                    // teams[0].players[0]. Sample defaults for i = 3 are No "9", Points "12" and
                    // Fouls "3".
                    int idx = i - 1;
                    AddField($"HomePlayer{i}_No", $"teams[0].players[{idx}].player_number", $"{i * 3}", "Home Players", prevMappings, prevValues);
                    AddField($"HomePlayer{i}_Name", $"teams[0].players[{idx}].player_name", $"Oyuncu A{i}", "Home Players", prevMappings, prevValues);
                    AddField($"HomePlayer{i}_Points", $"teams[0].players[{idx}].player_points", $"{i * 4}", "Home Players", prevMappings, prevValues);
                    AddField($"HomePlayer{i}_Fouls", $"teams[0].players[{idx}].player_fouls", $"{i % 4}", "Home Players", prevMappings, prevValues);
                }
                for (int i = 1; i <= limit; i++)
                {
                    int idx = i - 1;
                    // The away samples use other formulas so the two teams differ. For i = 3 they
                    // give No "7", Points "9" and Fouls "0".
                    AddField($"AwayPlayer{i}_No", $"teams[1].players[{idx}].player_number", $"{i * 2 + 1}", "Away Players", prevMappings, prevValues);
                    AddField($"AwayPlayer{i}_Name", $"teams[1].players[{idx}].player_name", $"Oyuncu B{i}", "Away Players", prevMappings, prevValues);
                    AddField($"AwayPlayer{i}_Points", $"teams[1].players[{idx}].player_points", $"{i * 3}", "Away Players", prevMappings, prevValues);
                    AddField($"AwayPlayer{i}_Fouls", $"teams[1].players[{idx}].player_fouls", $"{(i + 1) % 4}", "Away Players", prevMappings, prevValues);
                }
            }

            // TrimStart lets JSON with leading whitespace or line breaks still count as a FIBA
            // packet.
            if (string.IsNullOrWhiteSpace(LastRawPacket) || !LastRawPacket.TrimStart().StartsWith("{"))
            {
                LastRawPacket = BuildSampleFibaJsonPacket(165000, 18000, 4, 78, 74, 4, 3, 2, 1, 1, "DRATEBEX SPOR", "ANADOLU SK");
            }
            ParseFibaJsonPacket(LastRawPacket);
        }
        else if (ActiveMode == ScoreboardDataSourceMode.StramatelProtocol)
        {
            AddField("Time", "Byte 04-07 (MM:SS / SS.d)", "08:36", "Core", prevMappings, prevValues);
            AddField("ShotClock", "Byte 48-49 (Shot Clock)", "18", "Core", prevMappings, prevValues);
            AddField("Period", "Byte 14 (Period / Set)", "3", "Core", prevMappings, prevValues);
            AddField("HomeScore", "Byte 08-10 (Home Score)", "78", "Core", prevMappings, prevValues);
            AddField("AwayScore", "Byte 11-13 (Guest Score)", "74", "Core", prevMappings, prevValues);
            AddField("HomeFouls", "Byte 15 (Home Fouls)", "3", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayFouls", "Byte 16 (Guest Fouls)", "2", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("HomeTimeouts", "Byte 17 (Home Timeouts)", "1", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayTimeouts", "Byte 18 (Guest Timeouts)", "2", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("TimeoutClock", "Byte 46-47 (Timeout Clock)", "", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("ClockState", "Byte 20 (Running / Stopped)", "Running", "Status", prevMappings, prevValues);

            AddSportSpecificBranchFields(prevMappings, prevValues);
            // The prefix test ignores case, so "f8" passes too. The sample frame goes straight to
            // ParseStramatel54Frame without being turned into hex text first.
            if (string.IsNullOrWhiteSpace(LastRawPacket) || !LastRawPacket.StartsWith("F8", StringComparison.OrdinalIgnoreCase))
            {
                // SportBranch is passed so the sample frame carries the layout of the current
                // sport.
                var sampleFrame = BuildStramatel54Frame(SportBranch, 8, 36, 18, 3, 78, 74, 3, 2, 1, 2);
                ParseStramatel54Frame(sampleFrame);
            }
            else
            {
                ParseStramatelFromHexOrBytes(LastRawPacket);
            }
        }
        else if (ActiveMode == ScoreboardDataSourceMode.BodetProtocol)
        {
            AddField("Time", "Message 18 / 01 / 11 (MM:SS), 36 (SS.d)", "08:36", "Core", prevMappings, prevValues);
            AddField("ShotClock", "Message 50 (Shot Clock)", "18", "Core", prevMappings, prevValues);
            AddField("Period", "Message 18 / 01 / 11 (Period)", "3", "Core", prevMappings, prevValues);
            AddField("HomeScore", "Message 30 / 02 / 11 (Home Score)", "78", "Core", prevMappings, prevValues);
            AddField("AwayScore", "Message 30 / 02 / 11 (Guest Score)", "74", "Core", prevMappings, prevValues);
            AddField("HomeFouls", "Message 31 (Home Fouls)", "3", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayFouls", "Message 31 (Guest Fouls)", "2", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("HomeTimeouts", "Message 18 / 01 (Home Timeouts)", "1", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayTimeouts", "Message 18 / 01 (Guest Timeouts)", "2", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("TimeoutClock", "Message 19 (Timeout Clock)", "", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("Horn", "Status Word Bit 2 (Horn)", "0", "Status", prevMappings, prevValues);
            AddField("ClockState", "Status Word Bit 1 (Clock)", "Running", "Status", prevMappings, prevValues);

            AddSportSpecificBranchFields(prevMappings, prevValues);
            // The prefix needs the space-separated hex form. A dash-separated or unspaced packet
            // fails and falls back to the sample.
            if (string.IsNullOrWhiteSpace(LastRawPacket) || !LastRawPacket.StartsWith("01 7F 02", StringComparison.OrdinalIgnoreCase))
            {
                var sampleFrame = BuildBodetFrame(SportBranch, 8, 36, 18, 3, 78, 74, 3, 2, 1, 2);
                ParseBodetFrame(sampleFrame);
            }
            else
            {
                ParseBodetFromHexOrBytes(LastRawPacket);
            }
        }
        else if (ActiveMode == ScoreboardDataSourceMode.DaktronicsProtocol)
        {
            AddField("Time", "Item 1 (Main Clock)", "08:36", "Core", prevMappings, prevValues);
            AddField("ShotClock", "Item 201 (Shot Clock)", "18", "Core", prevMappings, prevValues);
            AddField("Period", "Item 142 (Period / Set)", "3", "Core", prevMappings, prevValues);
            AddField("HomeScore", "Item 108 (Home Score)", "78", "Core", prevMappings, prevValues);
            AddField("AwayScore", "Item 112 (Guest Score)", "74", "Core", prevMappings, prevValues);
            AddField("HomeFouls", "Item 236 (Home Fouls)", "3", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayFouls", "Item 238 (Guest Fouls)", "2", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("HomeTimeouts", "Item 122 (Home Timeouts)", "1", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayTimeouts", "Item 130 (Guest Timeouts)", "2", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("Horn", "Item 30 (Main Horn)", "0", "Status", prevMappings, prevValues);
            AddField("ClockState", "Item 28 (Clock Stopped)", "Running", "Status", prevMappings, prevValues);

            AddSportSpecificBranchFields(prevMappings, prevValues);
            // The same rule as the other binary modes applies: no "16" prefix means a sample RTD
            // frame, built with the current SportBranch, is parsed.
            if (string.IsNullOrWhiteSpace(LastRawPacket) || !LastRawPacket.StartsWith("16", StringComparison.OrdinalIgnoreCase))
            {
                var sampleFrame = BuildDaktronicsRtdFrame(SportBranch, " 8:36", "18", 3, 78, 74, 3, 2, 1, 2);
                ParseDaktronicsRtdFrame(sampleFrame);
            }
            else
            {
                ParseDaktronicsFromHexOrBytes(LastRawPacket);
            }
        }
        else if (ActiveMode == ScoreboardDataSourceMode.SwissTimingProtocol)
        {
            AddField("Time", "STX 'D' Byte 02-06 (Clock)", "08:36", "Core", prevMappings, prevValues);
            AddField("ShotClock", "STX 'D' Byte 23-24 (Shot Clock)", "18", "Core", prevMappings, prevValues);
            AddField("Period", "STX 'D' Byte 17 (Period)", "3", "Core", prevMappings, prevValues);
            AddField("HomeScore", "STX 'D' Byte 07-09 (Home Score)", "78", "Core", prevMappings, prevValues);
            AddField("AwayScore", "STX 'D' Byte 10-12 (Guest Score)", "74", "Core", prevMappings, prevValues);
            AddField("HomeFouls", "STX 'D' Byte 13 (Home Fouls)", "3", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayFouls", "STX 'D' Byte 14 (Guest Fouls)", "2", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("HomeTimeouts", "STX 'D' Byte 15 (Home Timeouts)", "1", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayTimeouts", "STX 'D' Byte 16 (Guest Timeouts)", "2", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("TimeoutClock", "STX 'D' Byte 21-22 (Timeout Clock)", "", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("ClockState", "STX 'D' Byte 19 (Running / Stopped)", "Running", "Status", prevMappings, prevValues);

            AddSportSpecificBranchFields(prevMappings, prevValues);
            // The packet must begin with the two hex bytes written with a space between them, or
            // the sample frame is used.
            if (string.IsNullOrWhiteSpace(LastRawPacket) || !LastRawPacket.StartsWith("02 44", StringComparison.OrdinalIgnoreCase))
            {
                var sampleFrame = BuildSwissTimingFrame(8, 36, 18, 3, 78, 74, 3, 2, 1, 2);
                ParseSwissTimingFrame(sampleFrame);
            }
            else
            {
                ParseSwissTimingFromHexOrBytes(LastRawPacket);
            }
        }
        else if (ActiveMode == ScoreboardDataSourceMode.CustomAutoProtocol)
        {
            // Specs here come from CustomRules when the user set a rule for the key, so the field
            // list shows the configured offsets.
            AddField("Time", GetCustomFieldSpec("Time", "Auto / Byte Offset"), "09:47", "Core", prevMappings, prevValues);
            AddField("ShotClock", GetCustomFieldSpec("ShotClock", "Auto / Byte Offset"), "14", "Core", prevMappings, prevValues);
            AddField("Period", GetCustomFieldSpec("Period", "Auto / Byte Offset"), "4", "Core", prevMappings, prevValues);
            AddField("HomeScore", GetCustomFieldSpec("HomeScore", "Auto / Byte Offset"), "78", "Core", prevMappings, prevValues);
            AddField("AwayScore", GetCustomFieldSpec("AwayScore", "Auto / Byte Offset"), "74", "Core", prevMappings, prevValues);
            AddField("HomeFouls", GetCustomFieldSpec("HomeFouls", "Auto / Byte Offset"), "3", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayFouls", GetCustomFieldSpec("AwayFouls", "Auto / Byte Offset"), "2", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("HomeTimeouts", GetCustomFieldSpec("HomeTimeouts", "Auto / Byte Offset"), "1", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("AwayTimeouts", GetCustomFieldSpec("AwayTimeouts", "Auto / Byte Offset"), "2", "Fouls & Timeouts", prevMappings, prevValues);
            AddField("Possession", GetCustomFieldSpec("Possession", "Auto / Byte Offset"), "1", "Status", prevMappings, prevValues);
            AddField("Horn", GetCustomFieldSpec("Horn", "Auto / Byte Offset"), "0", "Status", prevMappings, prevValues);

            AddSportSpecificBranchFields(prevMappings, prevValues);
            // Custom/auto mode has no prefix check. Any non-blank packet goes to
            // ParseCustomOrAutoFromText, and a sample 40-byte basketball frame is used only when
            // nothing was stored.
            if (string.IsNullOrWhiteSpace(LastRawPacket))
            {
                var sampleFrame = BuildBinary40BasketballFrame(" 9:47", "14", 'T', "", "4", 78, "3", 1, true, 1, 74, "2", 0, false, 2, false, false);
                ParseCustomOrAutoFrame(sampleFrame);
            }
            else
            {
                ParseCustomOrAutoFromText(LastRawPacket);
            }
        }
    }

    /// <summary>
    /// Returns the rule's own description when CustomRules holds the key, otherwise the given
    /// fallback text.
    /// </summary>
    private string GetCustomFieldSpec(string key, string fallback)
    {
        if (CustomRules.TryGetValue(key, out var rule))
        {
            return rule.DescribeSpec();
        }
        return fallback;
    }

    /// <summary>
    /// Adds extra fields only for the listed branches. Volleyball and Tennis share the set and
    /// service fields, and Handball, WaterPolo and IceHockey share the penalty fields. Any other
    /// branch adds nothing.
    /// </summary>
    private void AddSportSpecificBranchFields(Dictionary<string, string> prevMappings, Dictionary<string, string> prevValues)
    {
        switch (SportBranch)
        {
            case ScoreboardSportBranch.Volleyball:
            case ScoreboardSportBranch.Tennis:
                AddField("HomeSets", GetCustomFieldSpec("HomeSets", "Set Won (Home)"), "2", "Sets & Service", prevMappings, prevValues);
                AddField("AwaySets", GetCustomFieldSpec("AwaySets", "Set Won (Guest)"), "1", "Sets & Service", prevMappings, prevValues);
                AddField("Server", GetCustomFieldSpec("Server", "Service (1=Home, 2=Guest)"), "1", "Sets & Service", prevMappings, prevValues);
                AddField("Set1Score", GetCustomFieldSpec("Set1Score", "Set 1 Score"), "25-22", "Sets & Service", prevMappings, prevValues);
                AddField("Set2Score", GetCustomFieldSpec("Set2Score", "Set 2 Score"), "21-25", "Sets & Service", prevMappings, prevValues);
                AddField("Set3Score", GetCustomFieldSpec("Set3Score", "Set 3 Score"), "25-19", "Sets & Service", prevMappings, prevValues);
                // Sets 4 and 5 start blank because the sample match is shown ending after three
                // sets.
                AddField("Set4Score", GetCustomFieldSpec("Set4Score", "Set 4 Score"), "", "Sets & Service", prevMappings, prevValues);
                AddField("Set5Score", GetCustomFieldSpec("Set5Score", "Set 5 Score"), "", "Sets & Service", prevMappings, prevValues);
                break;

            case ScoreboardSportBranch.Handball:
            case ScoreboardSportBranch.WaterPolo:
            case ScoreboardSportBranch.IceHockey:
                AddField("HomePenalty1", GetCustomFieldSpec("HomePenalty1", "Home Penalty Timer 1"), "01:42", "Penalties", prevMappings, prevValues);
                AddField("HomePenalty2", GetCustomFieldSpec("HomePenalty2", "Home Penalty Timer 2"), "", "Penalties", prevMappings, prevValues);
                AddField("AwayPenalty1", GetCustomFieldSpec("AwayPenalty1", "Guest Penalty Timer 1"), "00:55", "Penalties", prevMappings, prevValues);
                AddField("AwayPenalty2", GetCustomFieldSpec("AwayPenalty2", "Guest Penalty Timer 2"), "", "Penalties", prevMappings, prevValues);
                AddField("HomePenalties", GetCustomFieldSpec("HomePenalties", "Home Active Penalties"), "1", "Penalties", prevMappings, prevValues);
                AddField("AwayPenalties", GetCustomFieldSpec("AwayPenalties", "Guest Active Penalties"), "1", "Penalties", prevMappings, prevValues);
                break;

            case ScoreboardSportBranch.Football:
                AddField("StoppageTime", GetCustomFieldSpec("StoppageTime", "Extra / Stoppage Time"), "+3", "Football", prevMappings, prevValues);
                AddField("HomeYellowCards", GetCustomFieldSpec("HomeYellowCards", "Home Yellow Cards"), "2", "Football", prevMappings, prevValues);
                AddField("AwayYellowCards", GetCustomFieldSpec("AwayYellowCards", "Guest Yellow Cards"), "1", "Football", prevMappings, prevValues);
                AddField("HomeRedCards", GetCustomFieldSpec("HomeRedCards", "Home Red Cards"), "0", "Football", prevMappings, prevValues);
                AddField("AwayRedCards", GetCustomFieldSpec("AwayRedCards", "Guest Red Cards"), "0", "Football", prevMappings, prevValues);
                break;
        }
    }

    /// <summary>
    /// The output name falls back to key + ".Text" when no earlier mapping exists or it is blank,
    /// so "HomeScore" becomes "HomeScore.Text". The value falls back to defaultVal in the same way.
    /// </summary>
    private void AddField(string key, string sourceSpec, string defaultVal, string category, Dictionary<string, string> prevMappings, Dictionary<string, string> prevValues)
    {
        var vmixField = prevMappings.TryGetValue(key, out var m) && !string.IsNullOrWhiteSpace(m) ? m : key + ".Text";
        var val = prevValues.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : defaultVal;

        // Enabled is set to true on every rebuild. The earlier Enabled state is not carried over,
        // unlike the name and value.
        ActiveFields.Add(new ProtocolFieldItem
        {
            Key = key,
            SourceSpec = sourceSpec,
            Category = category,
            CurrentValue = val,
            VmixFieldName = vmixField,
            Enabled = true
        });
    }

    /// <summary>
    /// Finds the first entry whose key matches ignoring case and sets its value. An unknown key is
    /// skipped without error, so parsers can write fields the current mode does not define.
    /// </summary>
    public void SetFieldValue(string key, string value)
    {
        lock (_stateLock)
        {
            var f = ActiveFields.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (f != null)
            {
                f.CurrentValue = value;
            }
        }
    }

    /// <summary>
    /// Returns a copy built under _stateLock, so callers can iterate it without holding the lock.
    /// Disabled fields are left out, and a null value becomes an empty string.
    /// </summary>
    public Dictionary<string, string> GetActiveFieldsDictionary()
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        lock (_stateLock)
        {
            foreach (var f in ActiveFields)
            {
                if (f.Enabled)
                {
                    dict[f.Key] = f.CurrentValue ?? "";
                }
            }
        }
        return dict;
    }

    // ==========================================
    // PROTOCOL: Binary40 Basketball Parser
    // ==========================================
    public bool ParseBinary40FromHexOrBytes(string hexString)
    {
        // Blank input is rejected before splitting so no empty frame reaches the parser.
        if (string.IsNullOrWhiteSpace(hexString))
        {
            return false;
        }

        // Spaces, dashes, commas, tabs and line breaks all separate bytes, and repeated separators
        // are dropped, so "02-00-24" and "02  00 24" both split into three tokens.
        var parts = hexString.Trim().Split(new[] { ' ', '-', ',', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // Fewer than 40 tokens is rejected. Extra tokens after the 40th are ignored.
        if (parts.Length < 40)
        {
            return false;
        }

        var buffer = new byte[40];
        for (int i = 0; i < 40; i++)
        {
            // HexNumber accepts tokens like "2B" but not "0x2B". A value above FF overflows a byte
            // and also fails, so the whole parse returns false.
            if (!byte.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out buffer[i]))
            {
                return false;
            }
        }
        return ParseBinary40BasketballFrame(buffer);
    }

    /// <summary>
    /// Validates a 40-byte frame, then writes every Binary40 field from fixed offsets. It returns
    /// false, changing nothing, if the frame fails the plausibility or checksum rules.
    /// </summary>
    public bool ParseBinary40BasketballFrame(byte[] b)
    {
        // Longer arrays are accepted, but only the first 40 bytes are used.
        if (b == null || b.Length < 40) return false;
        // The structural check runs before the checksum, so random data with a matching XOR is
        // still rejected.
        if (!IsPlausibleBinary40Frame(b, 0)) return false;

        // The checksum is the XOR of bytes 0 through 38, compared with byte 39. If only two of
        // those bytes were non-zero, 0x02 and 0x24, byte 39 would need to be 0x26.
        byte cs = 0;
        for (int i = 0; i < 39; i++)
        {
            cs ^= b[i];
        }

        bool checksumOk = cs == b[39];
        if (checksumOk)
        {
            _checksumSeenValid = true;
        }

        // A bad checksum is rejected when verification is on, or once any good frame has set
        // _checksumSeenValid. Before that, a device whose checksums never match can still be read.
        if (!checksumOk && (Binary40Config.VerifyXorChecksum || _checksumSeenValid))
        {
            return false;
        }

        // The stored copy and the hex string are rebuilt from the accepted frame in upper-case,
        // space-separated form. That is the form the rebuild's "02" prefix check and
        // ParseBinary40FromHexOrBytes expect.
        _lastRawFrameBytes = b.Take(40).ToArray();
        LastRawPacket = string.Join(" ", _lastRawFrameBytes.Select(x => x.ToString("X2")));

        // Only accepted frames are counted.
        ReceivedPacketsCount++;

        // Each status byte counts as active only when it is the character '8'. Any other value
        // gives "0".
        SetFieldValue("ShotClockHorn", b[6] == '8' ? "1" : "0");
        SetFieldValue("ShotClockLight", b[7] == '8' ? "1" : "0");
        SetFieldValue("Horn", b[8] == '8' ? "1" : "0");
        SetFieldValue("GameClockLight", b[9] == '8' ? "1" : "0");

        // The game clock is five ASCII bytes trimmed of padding, so " 9:30" becomes "9:30".
        string gameClock = Encoding.ASCII.GetString(b, 10, 5).Trim();

        string shotClock;
        // When byte 17 is '.', the two shot-clock characters are split by a dot, so "42." shows as
        // "4.2". Otherwise the two characters are used as they are, such as "24".
        if (b[17] == '.')
        {
            var shotClockDigits = Encoding.ASCII.GetString(b, 15, 2);
            shotClock = $"{shotClockDigits[0]}.{shotClockDigits[1]}".Trim();
        }
        else
        {
            shotClock = Encoding.ASCII.GetString(b, 15, 2).Trim();
        }
        SetFieldValue("ShotClock", shotClock);

        char timeChar = (char)b[18];
        SetFieldValue("TimeCharacter", timeChar.ToString());

        string timeoutClockVal = Encoding.ASCII.GetString(b, 19, 5).Trim();
        SetFieldValue("TimeoutClock", timeoutClockVal);

        // B, H and G in either case mark a timeout or break clock. 'T' and any other character do
        // not.
        bool isTimeoutType = timeChar == 'B' || timeChar == 'H' || timeChar == 'G' ||
                             timeChar == 'b' || timeChar == 'h' || timeChar == 'g';

        // The main Time field shows the timeout clock only when the option is on, the character
        // marks a timeout or break, and that clock is not blank. In every other case it shows the
        // game clock.
        if (Binary40Config.ShowTimeoutClockInMainTime
            && isTimeoutType
            && !string.IsNullOrWhiteSpace(timeoutClockVal))
        {
            SetFieldValue("Time", timeoutClockVal);
        }
        else
        {
            SetFieldValue("Time", gameClock);
        }

        char periodChar = (char)b[24];
        // 'O' in either case becomes "OT". A space trims to an empty Period, unlike the score
        // fields, which default to "0".
        string periodVal = (periodChar == 'O' || periodChar == 'o') ? "OT" : periodChar.ToString().Trim();
        SetFieldValue("Period", periodVal);

        // Blank score bytes become "0" so overlays never show an empty score.
        string homeScore = Encoding.ASCII.GetString(b, 25, 3).Trim();
        SetFieldValue("HomeScore", string.IsNullOrEmpty(homeScore) ? "0" : homeScore);

        string homeFouls = Encoding.ASCII.GetString(b, 28, 2).Trim();
        // When ConvertPenaltyPTo5 is on, a 'P' in either case becomes "5". When it is off, "P" is
        // passed through unchanged.
        if (Binary40Config.ConvertPenaltyPTo5
            && string.Equals(homeFouls, "P", StringComparison.OrdinalIgnoreCase))
        {
            homeFouls = "5";
        }
        SetFieldValue("HomeFouls", string.IsNullOrEmpty(homeFouls) ? "0" : homeFouls);

        // Byte 30 carries both bonus and possession. DecodeBonusAndPossessionByte returns the
        // bonus text, formatted as the config asks, and the possession flag.
        DecodeBonusAndPossessionByte(b[30], Binary40Config.FormatBonusAsSymbol, out var homeBonus, out bool homePoss);
        SetFieldValue("HomeBonus", homeBonus);
        SetFieldValue("HomePossession", homePoss ? "1" : "0");

        // Timeouts are one character, and a space becomes "0".
        string homeTimeouts = ((char)b[31]).ToString().Trim();
        SetFieldValue("HomeTimeouts", string.IsNullOrEmpty(homeTimeouts) ? "0" : homeTimeouts);

        string awayScore = Encoding.ASCII.GetString(b, 32, 3).Trim();
        SetFieldValue("AwayScore", string.IsNullOrEmpty(awayScore) ? "0" : awayScore);

        string awayFouls = Encoding.ASCII.GetString(b, 35, 2).Trim();
        if (Binary40Config.ConvertPenaltyPTo5
            && string.Equals(awayFouls, "P", StringComparison.OrdinalIgnoreCase))
        {
            awayFouls = "5";
        }
        SetFieldValue("AwayFouls", string.IsNullOrEmpty(awayFouls) ? "0" : awayFouls);

        DecodeBonusAndPossessionByte(b[37], Binary40Config.FormatBonusAsSymbol, out var awayBonus, out bool awayPoss);
        SetFieldValue("AwayBonus", awayBonus);
        SetFieldValue("AwayPossession", awayPoss ? "1" : "0");

        // Home is checked first, so if both bytes carry possession the combined field reports
        // home.
        SetFieldValue("Possession", homePoss ? "1" : (awayPoss ? "2" : "0"));

        string awayTimeouts = ((char)b[38]).ToString().Trim();
        SetFieldValue("AwayTimeouts", string.IsNullOrEmpty(awayTimeouts) ? "0" : awayTimeouts);
        // The received checksum byte is shown as two upper-case hex digits.
        SetFieldValue("Checksum", b[39].ToString("X2"));

        // Subscribers are notified once per accepted frame, after every field has been written.
        FieldsUpdated?.Invoke();
        return true;
    }

    /// <summary>
    /// Checks fixed marker bytes and the character classes of the clock, score and period
    /// positions, starting at start. The offsets reach start + 34, so the caller must supply at
    /// least that many bytes. Bytes 0 to 2 and the status bytes are not checked.
    /// </summary>
    private static bool IsPlausibleBinary40Frame(IReadOnlyList<byte> b, int start)
    {
        // 32 is a space and 48 to 57 are the digits '0' to '9'.
        bool IsDigitOrSpace(byte h) => h == 32 || (h >= 48 && h <= 57);
        // Bytes 3, 4 and 5 must hold 0x01, 0x06 and 'B', or the frame is rejected before any other
        // check.
        if (b[start + 3] != 0x01 || b[start + 4] != 0x06 || b[start + 5] != 'B') return false;
        // The game clock may hold digits, spaces, ':' and '.', which covers both "9:30" and tenths
        // like "4.2".
        for (int i = 10; i <= 14; i++)
        {
            byte h = b[start + i];
            if (!IsDigitOrSpace(h) && h != ':' && h != '.') return false;
        }
        // These are the shot-clock digits (15 and 16) and both three-byte scores. Byte 17 is
        // skipped because it may be '.'.
        foreach (int p in new[] { 15, 16, 25, 26, 27, 32, 33, 34 })
        {
            if (!IsDigitOrSpace(b[start + p])) return false;
        }

        // The period byte may be a digit or a space, or 'O' in either case for overtime.
        byte pc = b[start + 24];
        return IsDigitOrSpace(pc) || pc == 'O' || pc == 'o';
    }
}
