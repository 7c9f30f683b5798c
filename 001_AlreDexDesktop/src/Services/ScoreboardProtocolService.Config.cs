/*
 * Saves and restores the scoreboard protocol settings as JSON, and runs the TCP accept loop that
 * passes each incoming connection to ServeTcpClientAsync. ExportConfigToJsonNode flattens mode,
 * transport, serial, network and per-protocol formatting flags into one object, together with
 * field mappings and custom extraction rules. ImportConfigFromJsonElement reads the same keys back
 * from a "protocol_config" property and changes only the settings that are present and of the
 * right JSON kind. The import applies the mode after the other settings and applies the field
 * mappings after that, so the mappings are matched against ActiveFields as it stands after
 * SetMode. The accept loop keeps a single active client in _activeTcpClient and replaces it
 * whenever a new connection arrives.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace AlreDex.Desktop.Services
{
    public partial class ScoreboardProtocolService : IDisposable
    {
        private static readonly int[] CommonConsolePorts = { 4001, 10001, 9000 };
        private static readonly int[] AutoBaudRates = { 9600, 19200, 38400, 57600, 115200 };

        public JsonObject ExportConfigToJsonNode()
        {
            var mappingsNode = new JsonObject();
            // Maps each active field's Key to its VmixFieldName. If two fields share a key, the
            // later one wins, because the JsonObject indexer replaces an existing entry.
            foreach (var f in ActiveFields)
            {
                mappingsNode[f.Key] = f.VmixFieldName;
            }

            var rulesNode = new JsonObject();
            // Each rule is stored under its dictionary key with its offset, its length and the
            // mode's enum name, which the import parses back case-insensitively.
            foreach (var r in CustomRules)
            {
                rulesNode[r.Key] = new JsonObject
                {
                    ["offset"] = r.Value.StartOffset,
                    ["length"] = r.Value.Length,
                    ["mode"] = r.Value.Mode.ToString()
                };
            }

            // Enum settings are written by name through ToString. The import reads these keys from
            // under a "protocol_config" property, so a caller must nest this object under that
            // name for the settings to round-trip.
            return new JsonObject
            {
                ["active_mode"] = ActiveMode.ToString(),
                ["sport_branch"] = SportBranch.ToString(),
                ["transport_type"] = TransportType.ToString(),
                ["serial_port"] = ComPortName,
                ["baud_rate"] = BaudRate,
                ["serial_rts"] = SerialAssertRts,
                ["serial_auto_baud"] = SerialAutoBaud,
                ["network_host"] = NetworkHost,
                ["network_port"] = NetworkPort,
                ["bin40_verify_checksum"] = Binary40Config.VerifyXorChecksum,
                ["bin40_penalty_p_to_5"] = Binary40Config.ConvertPenaltyPTo5,
                ["bin40_timeout_in_main"] = Binary40Config.ShowTimeoutClockInMainTime,
                ["bin40_bonus_symbol"] = Binary40Config.FormatBonusAsSymbol,
                ["ascii_trim_scores"] = AsciiConfig.TrimLeadingZerosOnScores,
                ["ascii_trim_mins"] = AsciiConfig.TrimLeadingZeroOnMinutes,
                ["ascii_last_min_dot"] = AsciiConfig.FormatLastMinuteWithDot,
                ["ascii_hide_shot_aa"] = AsciiConfig.HideShotClockWhenAA,
                ["ascii_hold_timeout_blink"] = AsciiConfig.HoldTimeoutValueOnBlink,
                ["ascii_period_ordinal"] = AsciiConfig.FormatPeriodWithOrdinal,
                ["fiba_tenths_last_min"] = FibaConfig.ShowTenthsInLastMinute,
                ["fiba_shot_tenths"] = FibaConfig.ShowShotClockTenthsUnder5Sec,
                ["fiba_hide_shot_zero"] = FibaConfig.HideShotClockWhenStateZero,
                ["fiba_include_players"] = FibaConfig.IncludePlayerRosters,
                ["fiba_timeout_in_main"] = FibaConfig.UseTimeoutClockInMainTimeWhenActive,
                ["field_mappings"] = mappingsNode,
                ["custom_rules"] = rulesNode
            };
        }

        public void ImportConfigFromJsonElement(JsonElement root)
        {
            // Without a protocol_config object nothing changes. Every setting below also keeps its
            // current value when its key is absent or has the wrong JSON kind.
            if (!root.TryGetProperty("protocol_config", out var config) || config.ValueKind != JsonValueKind.Object)
                return;

            // Names match case-insensitively. A JSON null gives a null string, which Enum.TryParse
            // rejects, so SportBranch stays unchanged.
            if (config.TryGetProperty("sport_branch", out var spVal) &&
                Enum.TryParse<ScoreboardSportBranch>(spVal.GetString(), true, out var sp))
            {
                SportBranch = sp;
            }

            // A present custom_rules object replaces the whole rule set because the existing rules
            // are cleared first, so an empty object {} removes every rule.
            if (config.TryGetProperty("custom_rules", out var rulesProp) && rulesProp.ValueKind == JsonValueKind.Object)
            {
                CustomRules.Clear();
                foreach (var prop in rulesProp.EnumerateObject())
                {
                    // Entries that are not objects are skipped instead of failing the import.
                    if (prop.Value.ValueKind != JsonValueKind.Object) continue;
                    // ExtractInt is given 0 as the fallback for offset and 2 for length. For
                    // example, {"clock": {"offset": 4}} becomes a rule at offset 4 with length 2.
                    int offset = ExtractInt(prop.Value, "offset", 0);
                    int len = ExtractInt(prop.Value, "length", 2);
                    // If the mode string does not parse, TryParse leaves extMode at the enum's
                    // default value, and the rule is still added with that mode.
                    Enum.TryParse<CustomFieldExtractMode>(ExtractString(prop.Value, "mode", "AsciiBytes"), true, out var extMode);
                    // The rule's FieldKey mirrors the JSON property name, which is also its key in
                    // CustomRules.
                    CustomRules[prop.Name] = new CustomProtocolFieldRule
                    {
                        FieldKey = prop.Name,
                        StartOffset = offset,
                        Length = len,
                        Mode = extMode
                    };
                }
            }

            if (config.TryGetProperty("transport_type", out var transVal) &&
                Enum.TryParse<ProtocolTransportType>(transVal.GetString(), true, out var transType))
            {
                TransportType = transType;
            }
            if (config.TryGetProperty("serial_port", out var portVal))
            {
                var port = portVal.GetString();
                // Blank or whitespace strings are ignored, so an empty entry cannot wipe the
                // current port name; the network host below follows the same rule.
                if (!string.IsNullOrWhiteSpace(port)) ComPortName = port;
            }
            // TryGetInt32 fails for numbers that are not whole or do not fit in Int32, such as 1.5
            // or 3000000000, and BaudRate then stays unchanged; the network port below is handled
            // the same way.
            if (config.TryGetProperty("baud_rate", out var brVal) && brVal.TryGetInt32(out int br))
            {
                BaudRate = br;
            }
            // A flag is accepted only as a JSON true or false literal, so a number 1 or a string
            // "true" is ignored. Every flag below uses the same check.
            if (config.TryGetProperty("serial_auto_baud", out var ab) && (ab.ValueKind == JsonValueKind.True || ab.ValueKind == JsonValueKind.False))
            {
                SerialAutoBaud = ab.GetBoolean();
            }
            if (config.TryGetProperty("network_host", out var nhVal))
            {
                var host = nhVal.GetString();
                if (!string.IsNullOrWhiteSpace(host)) NetworkHost = host;
            }
            if (config.TryGetProperty("network_port", out var npVal) && npVal.TryGetInt32(out int np))
            {
                NetworkPort = np;
            }
            if (config.TryGetProperty("bin40_verify_checksum", out var v40vc) && (v40vc.ValueKind == JsonValueKind.True || v40vc.ValueKind == JsonValueKind.False))
                Binary40Config.VerifyXorChecksum = v40vc.GetBoolean();
            if (config.TryGetProperty("bin40_penalty_p_to_5", out var v40pp) && (v40pp.ValueKind == JsonValueKind.True || v40pp.ValueKind == JsonValueKind.False))
                Binary40Config.ConvertPenaltyPTo5 = v40pp.GetBoolean();
            if (config.TryGetProperty("bin40_timeout_in_main", out var v40tm) && (v40tm.ValueKind == JsonValueKind.True || v40tm.ValueKind == JsonValueKind.False))
                Binary40Config.ShowTimeoutClockInMainTime = v40tm.GetBoolean();
            if (config.TryGetProperty("bin40_bonus_symbol", out var v40bs) && (v40bs.ValueKind == JsonValueKind.True || v40bs.ValueKind == JsonValueKind.False))
                Binary40Config.FormatBonusAsSymbol = v40bs.GetBoolean();
            if (config.TryGetProperty("ascii_trim_scores", out var vats) && (vats.ValueKind == JsonValueKind.True || vats.ValueKind == JsonValueKind.False))
                AsciiConfig.TrimLeadingZerosOnScores = vats.GetBoolean();
            if (config.TryGetProperty("ascii_trim_mins", out var vatm) && (vatm.ValueKind == JsonValueKind.True || vatm.ValueKind == JsonValueKind.False))
                AsciiConfig.TrimLeadingZeroOnMinutes = vatm.GetBoolean();
            if (config.TryGetProperty("ascii_last_min_dot", out var valmd) && (valmd.ValueKind == JsonValueKind.True || valmd.ValueKind == JsonValueKind.False))
                AsciiConfig.FormatLastMinuteWithDot = valmd.GetBoolean();
            if (config.TryGetProperty("ascii_hide_shot_aa", out var vahs) && (vahs.ValueKind == JsonValueKind.True || vahs.ValueKind == JsonValueKind.False))
                AsciiConfig.HideShotClockWhenAA = vahs.GetBoolean();
            if (config.TryGetProperty("ascii_hold_timeout_blink", out var vahtb) && (vahtb.ValueKind == JsonValueKind.True || vahtb.ValueKind == JsonValueKind.False))
                AsciiConfig.HoldTimeoutValueOnBlink = vahtb.GetBoolean();
            if (config.TryGetProperty("ascii_period_ordinal", out var vapo) && (vapo.ValueKind == JsonValueKind.True || vapo.ValueKind == JsonValueKind.False))
                AsciiConfig.FormatPeriodWithOrdinal = vapo.GetBoolean();
            if (config.TryGetProperty("fiba_tenths_last_min", out var vftlm) && (vftlm.ValueKind == JsonValueKind.True || vftlm.ValueKind == JsonValueKind.False))
                FibaConfig.ShowTenthsInLastMinute = vftlm.GetBoolean();
            if (config.TryGetProperty("fiba_shot_tenths", out var vfst) && (vfst.ValueKind == JsonValueKind.True || vfst.ValueKind == JsonValueKind.False))
                FibaConfig.ShowShotClockTenthsUnder5Sec = vfst.GetBoolean();
            if (config.TryGetProperty("fiba_hide_shot_zero", out var vfhsz) && (vfhsz.ValueKind == JsonValueKind.True || vfhsz.ValueKind == JsonValueKind.False))
                FibaConfig.HideShotClockWhenStateZero = vfhsz.GetBoolean();
            if (config.TryGetProperty("fiba_include_players", out var vfip) && (vfip.ValueKind == JsonValueKind.True || vfip.ValueKind == JsonValueKind.False))
                FibaConfig.IncludePlayerRosters = vfip.GetBoolean();
            if (config.TryGetProperty("fiba_timeout_in_main", out var vftim) && (vftim.ValueKind == JsonValueKind.True || vftim.ValueKind == JsonValueKind.False))
                FibaConfig.UseTimeoutClockInMainTimeWhenActive = vftim.GetBoolean();
            if (config.TryGetProperty("serial_rts", out var rts) && (rts.ValueKind == JsonValueKind.True || rts.ValueKind == JsonValueKind.False))
                SerialAssertRts = rts.GetBoolean();

            if (config.TryGetProperty("active_mode", out var amVal) &&
                Enum.TryParse<ScoreboardDataSourceMode>(amVal.GetString(), true, out var mode))
            {
                // BaudRate is saved before SetMode and restored after it, so the value imported
                // above, or the existing one, survives whatever SetMode assigns to it.
                int currBaud = BaudRate;
                SetMode(mode);
                BaudRate = currBaud;
            }

            // Mapping keys match field keys case-insensitively, and the first matching field wins.
            if (config.TryGetProperty("field_mappings", out var mapsProp) && mapsProp.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in mapsProp.EnumerateObject())
                {
                    var field = ActiveFields.FirstOrDefault(x => string.Equals(x.Key, prop.Name, StringComparison.OrdinalIgnoreCase));
                    // Unknown keys are ignored, and blank values leave the existing VmixFieldName
                    // in place.
                    if (field != null)
                    {
                        var val = prop.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(val)) field.VmixFieldName = val;
                    }
                }
            }
        }

        public void Dispose()
        {
            StopTransportListener();
        }

        /// <summary>TCP server multi-client loop body.</summary>
        private async Task AcceptTcpClientsLoopAsync(TcpListener listener, CancellationToken ct)
        {
            // Runs until the token is cancelled. Each pass waits for one connection and hands it
            // off without awaiting its service, so a new client can be accepted while the previous
            // one is still being read.
            while (!ct.IsCancellationRequested)
            {
                TcpClient? client = null;
                try
                {
                    // Passing ct lets cancellation abort the pending accept, and that abort
                    // arrives as an exception in the catch below.
                    client = await listener.AcceptTcpClientAsync(ct);
                }
                catch
                {
                    // A failure after cancellation ends the loop. Any other accept error is
                    // retried after a 500 ms pause, so a listener that keeps failing does not
                    // spin.
                    if (ct.IsCancellationRequested) break;
                    await DelayQuietlyAsync(500, ct);
                    continue;
                }

                // Take over the new client: first atomically swap _activeTcpClient, then dispose the old connection, finally start the read pipeline.
                try
                {
                    // Exchange stores the new client and returns the previous one in a single
                    // step, so the newest connection always takes over from the current one.
                    var oldClient = Interlocked.Exchange(ref _activeTcpClient, client);
                    // Disposing the old client is best-effort: its exceptions are swallowed so
                    // they cannot stop the loop from accepting.
                    try { oldClient?.Dispose(); } catch { }
                }
                catch { }
                // ResetStreamState runs before the new client's task starts, so whatever it clears
                // is fresh when that client's reading begins.
                ResetStreamState();
                // The serve task is started and not awaited. ct is passed so that shutdown reaches
                // the task, and if ct is already cancelled, Task.Run does not start the task at
                // all.
                _ = Task.Run(() => ServeTcpClientAsync(client, ct), ct);
            }
        }
    }
}
