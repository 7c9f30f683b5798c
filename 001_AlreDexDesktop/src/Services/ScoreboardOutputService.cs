/*
 * Fans scoreboard field values out to configurable output channels: files, a local HTTP endpoint,
 * HTTP APIs, TCP and UDP sockets. DispatchIfNeededAsync is the entry point. It throttles calls,
 * caches XML, JSON, FIBA-JSON and CSV snapshots for the built-in listener, and starts a send on
 * each enabled channel whose data changed or whose once-per-second refresh is due. Each send runs
 * on the thread pool through SendToChannelAsync, which records success or applies a per-channel
 * backoff. DispatchToChannelAsync then pads the values, applies the key mapping, and writes in the
 * channel's format. Key mapping is resolved per channel first, then from GlobalFieldMapping, and
 * falls back to the raw key with ".Text" appended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Xml.Linq;
using System.Security;
using System.Text.Json;
using AlreDex.Desktop.Services;

namespace AlreDex.Desktop.Services
{
    public class ScoreboardOutputService : IDisposable
    {
        /// <summary>
        /// One client is shared by input discovery and every HTTP-based channel, so its 1.5 s
        /// timeout applies to all of them. Being static, it is never disposed by Dispose.
        /// </summary>
        private static readonly HttpClient SharedHttp = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1500) };

        // === Multi-channel ouput list and settings ===
        public List<ScoreboardOutputChannel> Channels { get; } = new List<ScoreboardOutputChannel>();

        // This dictionary maps our layout FieldKeys (like "Time", "HomeScore") to vMix Titles Data Field Names (like "Time.Text", "HomeScore.Text")
        public Dictionary<string, string> GlobalFieldMapping { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Time", "Time.Text" },
            { "ShotClock", "ShotClock.Text" },
            { "HomeScore", "HomeScore.Text" },
            { "AwayScore", "AwayScore.Text" },
            { "Period", "Period.Text" },
            { "HomeName", "HomeName.Text" },
            { "AwayName", "AwayName.Text" },
            { "HomeFouls", "HomeFouls.Text" },
            { "AwayFouls", "AwayFouls.Text" },
            { "HomeTimeouts", "HomeTimeouts.Text" },
            { "AwayTimeouts", "AwayTimeouts.Text" },
            { "Possession", "Possession.Text" }
        };

        // === Export Paths ===
        public string ExportDirectory { get; }

        /// <summary>
        /// Chooses an export folder, seeds the default channels, and starts the local listener on
        /// port 8090, so every instance tries to bind that port.
        /// </summary>
        public ScoreboardOutputService()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string localDir = Path.Combine(appDir, "exports");
            try
            {
                // The thrown exception is caught just below, which sends installs under Program
                // Files to the per-user folder. Any failure to create the local folders takes the
                // same path.
                if (appDir.Contains("Program Files", StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedAccessException();
                }
                Directory.CreateDirectory(localDir);
                Directory.CreateDirectory(Path.Combine(localDir, "txt"));
                ExportDirectory = localDir;
            }
            catch
            {
                // Fallback under LocalApplicationData. If creating these folders also throws, the
                // exception escapes the constructor.
                ExportDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraLia", "exports");
                Directory.CreateDirectory(ExportDirectory);
                Directory.CreateDirectory(Path.Combine(ExportDirectory, "txt"));
            }

            // Channel defaults read ExportDirectory, so this must follow the folder selection
            // above.
            InitializeDefaultChannels();
            EnsureHttpServiceRunning(8090);
        }

        // === vMix field name resolution helper ===
        public string ResolveVmixFieldName(string sourceKey, ScoreboardOutputChannel? ch = null)
        {
            string? result = null;
            // The lookup order is channel mapping, then global mapping, then the raw key. Blank
            // mapped values count as unmapped and fall through to the next source.
            if (ch != null && ch.FieldMapping.TryGetValue(sourceKey, out string? chMapped) && !string.IsNullOrWhiteSpace(chMapped))
            {
                result = chMapped.Trim();
            }
            else if (GlobalFieldMapping.TryGetValue(sourceKey, out string? globMapped) && !string.IsNullOrWhiteSpace(globMapped))
            {
                result = globMapped.Trim();
            }

            // Fallback case: key "Foo" with no mapping returns "Foo.Text".
            if (string.IsNullOrWhiteSpace(result))
                return sourceKey + ".Text";

            // naked name -> append .Text automatically
            if (!result.Contains('.'))
                return result + ".Text";
            
            // A value that already has a dot is kept as is. For example, "Title.Value" stays
            // "Title.Value", while a bare "Score1" becomes "Score1.Text".
            return result;
        }

        public string ResolveCleanOutputKey(string sourceKey, ScoreboardOutputChannel? ch = null)
        {
            string resolved = ResolveVmixFieldName(sourceKey, ch);
            // Clean up ".Text" suffix if present for cleaner output keys
            if (resolved.EndsWith(".Text", StringComparison.OrdinalIgnoreCase))
            {
                // Strips the five characters of ".Text". With the default mapping,
                // "HomeScore.Text" becomes "HomeScore", which equals the source key. With a
                // mapping to "H1.Text" it becomes "H1".
                return resolved[..^5];
            }
            return resolved;
        }

        /// <summary>
        /// Queries the video mixer's XML API and lists inputs that look like titles. The outcome
        /// comes back as a tuple rather than an exception: on failure ok is false, msg carries the
        /// status or error text, and the list holds whatever was parsed before the failure.
        /// </summary>
        public async Task<(bool ok, string msg, List<VmixTitleInputInfo> inputs)> FetchVmixInputsAndFieldsAsync(string hostOrUrl)
        {
            var result = new List<VmixTitleInputInfo>();
            try
            {
                string host = (hostOrUrl ?? "127.0.0.1:8088").Trim();
                if (!host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    host = "http://" + host;
                host = host.TrimEnd('/');
                string apiUrl = host.EndsWith("/api", StringComparison.OrdinalIgnoreCase) ? host + "/" : host + "/api/";

                using var resp = await SharedHttp.GetAsync(apiUrl).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return (false, $"HTTP {(int)resp.StatusCode}", result);

                string xml = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var doc = XDocument.Parse(xml);
                var inputsElem = doc.Root?.Element("inputs");
                
                if (inputsElem != null)
                {
                    foreach (var input in inputsElem.Elements("input"))
                    {
                        var textNodes = input.Elements("text").ToList();
                        var imageNodes = input.Elements("image").ToList();
                        string typeStr = input.Attribute("type")?.Value ?? "";

                        // Inputs qualify if they have any text element or a type containing GT,
                        // Title or Xaml. A qualifying input with no text elements still gets an
                        // entry with an empty field list.
                        if (textNodes.Count > 0 || typeStr.Contains("GT", StringComparison.OrdinalIgnoreCase) || typeStr.Contains("Title", StringComparison.OrdinalIgnoreCase) || typeStr.Contains("Xaml", StringComparison.OrdinalIgnoreCase))
                        {
                            var info = new VmixTitleInputInfo
                            {
                                Number = input.Attribute("number")?.Value ?? "1",
                                Title = input.Attribute("title")?.Value ?? input.Value,
                                Key = input.Attribute("key")?.Value ?? "",
                                Type = typeStr
                            };
                            foreach (var t in textNodes)
                            {
                                string? name = t.Attribute("name")?.Value;
                                if (!string.IsNullOrWhiteSpace(name) && !info.TextFields.Contains(name, StringComparer.OrdinalIgnoreCase))
                                    info.TextFields.Add(name);
                            }
                            // Image element names go into the same TextFields list. The
                            // case-insensitive check keeps a name shared by a text and an image
                            // element from being listed twice.
                            foreach (var img in imageNodes)
                            {
                                string? name = img.Attribute("name")?.Value;
                                if (!string.IsNullOrWhiteSpace(name) && !info.TextFields.Contains(name, StringComparer.OrdinalIgnoreCase))
                                    info.TextFields.Add(name);
                            }
                            result.Add(info);
                        }
                    }
                }
                // The success message is localized and receives the number of qualifying inputs
                // through the "count" placeholder.
                return (true, I18nService.T("output.vmix_connected", new Dictionary<string, string> { ["count"] = result.Count.ToString() }), result);
            }
            catch (Exception ex)
            {
                return (false, ex.Message, result);
            }
        }

        /// <summary>
        /// Maps each output type to a localized label. Values without a case fall back to the enum
        /// name.
        /// </summary>
        public static string GetOutputTypeDisplayName(ScoreboardOutputType type)
        {
            return type switch
            {
                ScoreboardOutputType.VmixApi => I18nService.T("output.types.vmix", null),
                ScoreboardOutputType.VmixApi2 => I18nService.T("output.types.vmix2", null),
                ScoreboardOutputType.TxtFile => I18nService.T("output.types.txt", null),
                ScoreboardOutputType.MultipleTxtFiles => I18nService.T("output.types.multi_txt", null),
                ScoreboardOutputType.XmlFile => I18nService.T("output.types.xml", null),
                ScoreboardOutputType.CsvFile => I18nService.T("output.types.csv", null),
                ScoreboardOutputType.HttpService => I18nService.T("output.types.http_service", null),
                ScoreboardOutputType.HttpClient => I18nService.T("output.types.http_client", null),
                ScoreboardOutputType.CasparCgApi => I18nService.T("output.types.caspar", null),
                ScoreboardOutputType.NewTekTriCaster => I18nService.T("output.types.tricaster", null),
                ScoreboardOutputType.UdpSocket => I18nService.T("output.types.udp", null),
                ScoreboardOutputType.TcpSocket => I18nService.T("output.types.tcp", null),
                ScoreboardOutputType.FibaJsonTcp => I18nService.T("output.types.fiba_json", null),
                ScoreboardOutputType.Ascii26Out => I18nService.T("output.types.ascii26", null),
                ScoreboardOutputType.FirebaseRealtimeDb => I18nService.T("output.types.firebase", null),
                _ => type.ToString()
            };
        }

        /// <summary>
        /// Builds six starter channels whose file targets all sit inside ExportDirectory. It is
        /// called only from the constructor, after ExportDirectory is set.
        /// </summary>
        private void InitializeDefaultChannels()
        {
            // Default channel listings; only the vMix API channel starts disabled.
            string txtFolder = Path.Combine(ExportDirectory, "txt");
            string xmlFile = Path.Combine(ExportDirectory, "scoreboard.xml");
            string singleTxt = Path.Combine(ExportDirectory, "scoreboard.txt");
            string csvFile = Path.Combine(ExportDirectory, "scoreboard.csv");

            Channels.Add(new ScoreboardOutputChannel
            {
                Name = "vMix Live Scorebug",
                OutputType = ScoreboardOutputType.VmixApi,
                Enabled = false,
                TargetHostOrUrl = "127.0.0.1:8088",
                VmixInputNumberOrName = "1",
                Padding = OutputPaddingMode.None
            });

            Channels.Add(new ScoreboardOutputChannel
            {
                Name = "Multiple TXT (OBS / vMix)",
                OutputType = ScoreboardOutputType.MultipleTxtFiles,
                Enabled = true,
                TargetFilePathOrFolder = txtFolder,
                Padding = OutputPaddingMode.None
            });

            Channels.Add(new ScoreboardOutputChannel
            {
                Name = "vMix XML Data Source",
                OutputType = ScoreboardOutputType.XmlFile,
                Enabled = true,
                TargetFilePathOrFolder = xmlFile,
                Padding = OutputPaddingMode.None
            });

            Channels.Add(new ScoreboardOutputChannel
            {
                Name = "Single TXT File",
                OutputType = ScoreboardOutputType.TxtFile,
                Enabled = true,
                TargetFilePathOrFolder = singleTxt,
                Padding = OutputPaddingMode.None
            });

            Channels.Add(new ScoreboardOutputChannel
            {
                Name = "CSV Data Source",
                OutputType = ScoreboardOutputType.CsvFile,
                Enabled = true,
                TargetFilePathOrFolder = csvFile,
                Padding = OutputPaddingMode.None
            });

            // This channel has no branch in DispatchToChannelAsync. Its data is served by the
            // listener from the payloads cached during dispatch.
            Channels.Add(new ScoreboardOutputChannel
            {
                Name = "Local HTTP Server (:8090)",
                OutputType = ScoreboardOutputType.HttpService,
                Enabled = true,
                TargetHostOrUrl = "http://127.0.0.1:8090",
                Padding = OutputPaddingMode.None
            });
        }

        /// <summary>
        /// Listener state and the latest payloads it serves. The payload strings are written by
        /// DispatchIfNeededAsync and read on the listener's background task. The initial values are
        /// what clients receive before the first dispatch.
        /// </summary>
        private HttpListener? _httpListener;
        private int _httpServicePort = 8090;
        private string _latestJsonPayload = "{}";
        private string _latestFibaJsonPayload = "{}";
        private string _latestXmlPayload = "<scoreboard></scoreboard>";
        private string _latestCsvPayload = "";

        public void EnsureHttpServiceRunning(int port)
        {
            if (_httpListener != null && _httpListener.IsListening && _httpServicePort == port) return;
            StopHttpService();
            _httpServicePort = port;
            try
            {
                _httpListener = new HttpListener();
                _httpListener.Prefixes.Add($"http://127.0.0.1:{port}/");
                _httpListener.Start();
                // Background accept loop, started and not awaited. It re-reads the _httpListener
                // field on every pass, so nulling the field in StopHttpService ends the loop.
                _ = Task.Run(async () =>
                {
                    while (_httpListener != null && _httpListener.IsListening)
                    {
                        try
                        {
                            var ctx = await _httpListener.GetContextAsync().ConfigureAwait(false);
                            // Routing is by path suffix only, lowercased first. For example,
                            // "/data.XML" serves XML, "/x/fiba.json" serves the FIBA payload, and
                            // every other path, including "/", serves the general JSON.
                            string path = ctx.Request.Url?.AbsolutePath?.ToLowerInvariant() ?? "/";

                            // Allows browser pages from any origin to fetch the data.
                            ctx.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                            byte[] buffer;

                            if (path.EndsWith(".xml"))
                            {
                                ctx.Response.ContentType = "application/xml; charset=utf-8";
                                buffer = Encoding.UTF8.GetBytes(_latestXmlPayload);
                            }
                            else if (path.EndsWith(".csv"))
                            {
                                ctx.Response.ContentType = "text/csv; charset=utf-8";
                                buffer = Encoding.UTF8.GetBytes(_latestCsvPayload);
                            }
                            else if (path.EndsWith("fiba.json"))
                            {
                                ctx.Response.ContentType = "application/json; charset=utf-8";
                                buffer = Encoding.UTF8.GetBytes(_latestFibaJsonPayload);
                            }
                            else
                            {
                                ctx.Response.ContentType = "application/json; charset=utf-8";
                                buffer = Encoding.UTF8.GetBytes(_latestJsonPayload);
                            }

                            ctx.Response.ContentLength64 = buffer.Length;
                            await ctx.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                            ctx.Response.Close();
                        }
                        catch
                        {
                            // A stopped listener makes GetContextAsync throw, and this check turns
                            // that into a clean exit. Other per-request errors pause 100 ms and
                            // keep serving.
                            if (_httpListener == null || !_httpListener.IsListening) break;
                            await Task.Delay(100).ConfigureAwait(false);
                        }
                    }
                });
            }
            catch
            {
                // A failure to start is swallowed, leaving no listener. Callers get no error and
                // the HTTP output simply stays unavailable.
                StopHttpService();
            }
        }

        private void StopHttpService()
        {
            // Stop and Close errors are ignored. The field is cleared in every case so the next
            // EnsureHttpServiceRunning starts fresh.
            try { _httpListener?.Stop(); _httpListener?.Close(); }
            catch { }
            finally { _httpListener = null; }
        }

        // === Text padding helper ===
        public static string ApplyPadding(string rawValue, OutputPaddingMode mode, int targetWidth = 2)
        {
            // Null becomes an empty string. Empty and None-mode values pass through unchanged.
            if (mode == OutputPaddingMode.None || string.IsNullOrEmpty(rawValue)) return rawValue ?? "";
            if (mode == OutputPaddingMode.ZeroPad)
            {
                // ZeroPad only touches integers. With width 2, "7" becomes "07" and " 12 " becomes
                // "12". With width 3, "7" becomes "007". Text such as "OT" is returned untouched,
                // and "-3" stays "-3".
                if (int.TryParse(rawValue.Trim(), out int val))
                    return val.ToString().PadLeft(targetWidth, '0');
                return rawValue;
            }
            if (mode == OutputPaddingMode.SpacePad)
            {
                // SpacePad trims and then left-pads. With width 2, "7" becomes " 7". Values
                // already wider than the width are not cut.
                return rawValue.Trim().PadLeft(targetWidth, ' ');
            }
            return rawValue;
        }

        /// <summary>
        /// Returns each raw key plus, where mapping renames it, an extra entry under the clean
        /// alias with the same value. For example, with "HomeScore" mapped to "H1.Text", you get
        /// both HomeScore and H1. With a null channel only the global mapping applies.
        /// </summary>
        public Dictionary<string, string> BuildEffectiveFieldsForDataSources(Dictionary<string, string> rawFields, ScoreboardOutputChannel? ch = null)
        {
            var mapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in rawFields)
            {
                // Always keep original sourceKey for compatibility
                mapped[kv.Key] = kv.Value;
                
                // Also insert the mapped clean alias if different
                string alias = ResolveCleanOutputKey(kv.Key, ch);
                if (!string.IsNullOrWhiteSpace(alias) && !string.Equals(alias, kv.Key, StringComparison.OrdinalIgnoreCase))
                {
                    mapped[alias] = kv.Value;
                }
            }
            return mapped;
        }


        /// <summary>
        /// Dispatch state. It holds the last frame signature, the last once-per-second tick, the
        /// last global mapping signature, and the time of the last dispatch call.
        /// </summary>
        private string _lastDispatchedSignature = "";
        private DateTime _lastPeriodicUtc = DateTime.MinValue;
        private string _lastMappingSignature = "";
        private DateTime _lastDispatchUtc = DateTime.MinValue;

        /// <summary>
        /// Returns false only when throttled: a non-forced call within 250 ms of the previous one.
        /// When forced, it awaits every send it starts. Otherwise sends run in the background and
        /// the method returns true at once.
        /// </summary>
        public async Task<bool> DispatchIfNeededAsync(Dictionary<string, string> fields, bool forceSend = false)
        {
            var now = DateTime.UtcNow;
            if (!forceSend && (now - _lastDispatchUtc).TotalMilliseconds < 250) return false;

            // Monitor mapping changes to force clearing of LastSentFieldValues on all channels
            string currentMappingSig = string.Join("|", GlobalFieldMapping.OrderBy(k => k.Key).Select(kv => kv.Key + ":" + kv.Value));
            // The frame signature is the key-sorted fields joined with the mapping signature. A
            // change to either a value or the global mapping makes every channel's stored
            // LastSentSignature stale.
            string frameSig = string.Join("|", fields.OrderBy(k => k.Key).Select(kv => kv.Key + "=" + kv.Value)) + "||" + currentMappingSig;
            // When the global mapping changes, the per-channel memory of sent values is cleared,
            // so the next send pushes every field again under the new names. Per-channel mappings
            // are not part of this signature.
            if (!string.Equals(currentMappingSig, _lastMappingSignature, StringComparison.Ordinal))
            {
                _lastMappingSignature = currentMappingSig;
                foreach (var c in Channels)
                {
                    c.LastSentFieldValues.Clear();
                }
            }

            // 980 ms rather than 1000, so a roughly one-second caller cadence still counts as a
            // full second.
            bool secondElapsed = (now - _lastPeriodicUtc).TotalMilliseconds >= 980;
            if (!string.Equals(frameSig, _lastDispatchedSignature, StringComparison.Ordinal) || forceSend)
            {
                _lastDispatchedSignature = frameSig;
                var effective = BuildEffectiveFieldsForDataSources(fields);
                // The listener snapshots use only the global mapping, and they are rebuilt only
                // when the frame changes or the call is forced.
                _latestXmlPayload = BuildXmlPayload(effective);
                _latestJsonPayload = BuildJsonPayload(effective);
                _latestFibaJsonPayload = ScoreboardProtocolService.BuildFibaJsonFromFields(fields);
                _latestCsvPayload = BuildCsvPayload(effective);
            }
            _lastDispatchUtc = now;
            if (secondElapsed) _lastPeriodicUtc = now;

            // GUARANTEE FIELD PARITY: Deep copy source fields to dispatch channels to prevent any reference-modification issues
            var fieldsCopy = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase);

            var dispatchTasks = new List<Task>();
            // FirebaseRealtimeDb channels are always left out here, whatever their Enabled flag.
            var channelsToDispatch = Channels.Where(c => c.Enabled && c.OutputType != ScoreboardOutputType.FirebaseRealtimeDb).ToList();

            foreach (var ch in channelsToDispatch)
            {
                bool isChanged = !string.Equals(ch.LastSentSignature, frameSig, StringComparison.Ordinal);
                bool channelWantsSend = forceSend || (isChanged || (ch.SendOncePerSecond && secondElapsed));

                if (!channelWantsSend) continue;

                // Backoff is honoured unless forced. NextAttemptUtc is set by SendToChannelAsync
                // after a failure.
                if (!forceSend && now < ch.NextAttemptUtc) continue;

                // Claims the channel atomically. If a previous send to it is still running, this
                // channel is skipped for this frame rather than queued.
                if (Interlocked.CompareExchange(ref ch.IsSending, 1, 0) != 0) continue;

                // The last argument makes field-by-field channels resend unchanged values as well
                // on forced calls and on the per-second tick.
                var sendTask = SendToChannelAsync(ch, fieldsCopy, frameSig, forceSend || (ch.SendOncePerSecond && secondElapsed));
                if (forceSend)
                    dispatchTasks.Add(sendTask);
            }

            if (dispatchTasks.Count > 0)
            {
                await Task.WhenAll(dispatchTasks).ConfigureAwait(false);
            }

            return true;
        }

        /// <summary>
        /// Runs one channel send and updates its status counters. The IsSending flag is always
        /// released in finally, so a failed send does not lock the channel out.
        /// </summary>
        private async Task SendToChannelAsync(ScoreboardOutputChannel ch, Dictionary<string, string> fields, string signature, bool sendAllFields)
        {
            try
            {
                // Run in a background thread (Task.Run) so slow outputs do not block the caller
                await Task.Run(() => DispatchToChannelAsync(ch, fields, sendAllFields)).ConfigureAwait(false);
                // LastSentSignature advances only after a successful send, so a failed frame still
                // counts as changed on the next dispatch.
                ch.LastSentSignature = signature;
                ch.ConsecutiveFailures = 0;
                ch.NextAttemptUtc = DateTime.MinValue;
                ch.SentPacketsCount++;
                ch.LastStatus = $"OK ({DateTime.Now:HH:mm:ss})";
            }
            catch (Exception ex)
            {
                ch.ConsecutiveFailures++;
                // Exponential backoff with a 5 s cap. Failures 1 through 4 wait 500, 1000, 2000
                // and 4000 ms. Failure 5 and later compute 8000 ms and are capped to 5000.
                double backoff = Math.Min(5000.0, 500.0 * Math.Pow(2.0, Math.Min(ch.ConsecutiveFailures - 1, 4)));
                ch.NextAttemptUtc = DateTime.UtcNow.AddMilliseconds(backoff);
                ch.LastStatus = $"ERR: {ex.Message}";
                AppLog.Warn($"Output '{ch.Name}' failed: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref ch.IsSending, 0);
            }
        }

        // === Helper: Atomic File Write ===
        private static async Task WriteFileAtomicAsync(string path, string content)
        {
            // Writes a sibling .tmp file and then moves it over the target, so readers of the
            // target only see complete contents.
            var temp = path + ".tmp";
            await File.WriteAllTextAsync(temp, content, Encoding.UTF8).ConfigureAwait(false); // multi-byte-safe file write
            int attempt = 0;
            while (true)
            {
                try
                {
                    // The move is tried up to five times, 25 ms apart, while it fails with an IO
                    // or access error. After the fifth failure the exception propagates and the
                    // channel is marked failed. The .tmp file stays behind.
                    File.Move(temp, path, overwrite: true);
                    break;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 4)
                {
                    await Task.Delay(25).ConfigureAwait(false);
                }
                attempt++;
            }
        }

        // === Helper: Lightweight Socket Buffer Send ===
        private const int ConnectAndWriteTimeoutMs = 1500;

        /// <summary>
        /// One connection per payload. The single 1.5 s token covers the connect and the write
        /// together, and the socket closes on dispose.
        /// </summary>
        private static async Task SendTcpAsync(string host, int port, byte[] bytes)
        {
            using var timeout = new CancellationTokenSource(ConnectAndWriteTimeoutMs);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            await tcp.GetStream().WriteAsync(bytes, timeout.Token).ConfigureAwait(false);
        }

        // === Helper: Changed fields emit ===
        private static async Task SendChangedFieldsAsync(ScoreboardOutputChannel ch, Dictionary<string, string> fields, bool sendAllFields, Func<KeyValuePair<string, string>, string> buildUrl)
        {
            foreach (var kv in fields)
            {
                if (!sendAllFields &&
                    ch.LastSentFieldValues.TryGetValue(kv.Key, out var lastVal) &&
                    lastVal == kv.Value)
                {
                    continue;
                }

                var url = buildUrl(kv);
                using var res = await SharedHttp.GetAsync(url).ConfigureAwait(false);
                ch.LastSentFieldValues[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// The width is 3 for keys containing "Score" and 2 otherwise. The result, channelFields,
        /// keeps the raw keys, while mappedFields also carries the channel's aliases. File outputs
        /// use mappedFields. Socket and API outputs mostly use channelFields. The FIBA and Ascii26
        /// outputs read the unpadded rawFields.
        /// </summary>
        private async Task DispatchToChannelAsync(ScoreboardOutputChannel ch, Dictionary<string, string> rawFields, bool sendAllFields)
        {
            // Apply padding per specific channel configuration
            var channelFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in rawFields)
            {
                int width = kv.Key.Contains("Score", StringComparison.OrdinalIgnoreCase) ? 3 : 2;
                channelFields[kv.Key] = ApplyPadding(kv.Value, ch.Padding, width);
            }

            var mappedFields = BuildEffectiveFieldsForDataSources(channelFields, ch);

            ScoreboardOutputType outType = ch.OutputType;
            if (outType == ScoreboardOutputType.TxtFile)
            {
                // A blank target falls back to the same default file name inside ExportDirectory.
                // The parent folder is created on every write.
                string filePath = string.IsNullOrWhiteSpace(ch.TargetFilePathOrFolder)
                    ? Path.Combine(ExportDirectory, "scoreboard.txt")
                    : ch.TargetFilePathOrFolder;
                Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? ExportDirectory);

                var sbTxt = new StringBuilder();
                foreach (var kv in mappedFields)
                {
                    // One key=value line per field, including both the raw key and its alias when
                    // they differ.
                    sbTxt.AppendLine($"{kv.Key}={kv.Value}");
                }
                await WriteFileAtomicAsync(filePath, sbTxt.ToString()).ConfigureAwait(false);
            }
            else if (outType == ScoreboardOutputType.MultipleTxtFiles)
            {
                string folder = string.IsNullOrWhiteSpace(ch.TargetFilePathOrFolder)
                    ? Path.Combine(ExportDirectory, "txt")
                    : ch.TargetFilePathOrFolder;
                Directory.CreateDirectory(folder);

                foreach (var kv in mappedFields)
                {
                    // Invalid file-name characters are removed from the key. Keys that end up
                    // blank are skipped, and each remaining key is written atomically to its own
                    // .txt file.
                    var clean = string.Concat(kv.Key.Split(Path.GetInvalidFileNameChars()));
                    if (string.IsNullOrWhiteSpace(clean)) continue;
                    await WriteFileAtomicAsync(Path.Combine(folder, clean + ".txt"), kv.Value).ConfigureAwait(false);
                }
            }
            else if (outType == ScoreboardOutputType.XmlFile)
            {
                string filePath = string.IsNullOrWhiteSpace(ch.TargetFilePathOrFolder)
                    ? Path.Combine(ExportDirectory, "scoreboard.xml")
                    : ch.TargetFilePathOrFolder;
                Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? ExportDirectory);

                string xmlStr = BuildXmlPayload(mappedFields);
                await WriteFileAtomicAsync(filePath, xmlStr).ConfigureAwait(false);
            }
            else if (outType == ScoreboardOutputType.CsvFile)
            {
                string filePath = string.IsNullOrWhiteSpace(ch.TargetFilePathOrFolder)
                    ? Path.Combine(ExportDirectory, "scoreboard.csv")
                    : ch.TargetFilePathOrFolder;
                Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? ExportDirectory);

                string csvStr = BuildCsvPayload(mappedFields);
                await WriteFileAtomicAsync(filePath, csvStr).ConfigureAwait(false);
            }
            else if (outType == ScoreboardOutputType.VmixApi || outType == ScoreboardOutputType.VmixApi2)
            {
                // === API execution loop: send to vMix Api2 HTTP local/remote ===
                string host = ch.TargetHostOrUrl.Trim();
                if (!host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    host = "http://" + host;
                host = host.TrimEnd('/');
                // The input defaults to "1" and is URL-escaped once for every request in this
                // send.
                string input = Uri.EscapeDataString(string.IsNullOrWhiteSpace(ch.VmixInputNumberOrName) ? "1" : ch.VmixInputNumberOrName);

                // Uses channelFields, so each raw key is translated to its field name through the
                // channel and global mapping before it goes into the SetText URL.
                await SendChangedFieldsAsync(ch, channelFields, sendAllFields, kv => {
                    string encKey = Uri.EscapeDataString(ResolveVmixFieldName(kv.Key, ch));
                    string encVal = Uri.EscapeDataString(kv.Value);
                    return $"{host}/api/?Function=SetText&Input={input}&SelectedName={encKey}&Value={encVal}";
                }).ConfigureAwait(false);
            }
            else if (outType == ScoreboardOutputType.HttpClient)
            {
                string host = ch.TargetHostOrUrl.Trim();
                if (!host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    host = "http://" + host;

                // The format string picks the request: a "PUT" prefix sends PUT and anything else
                // POST, and "URLENC" anywhere sends a form body instead of JSON. For example,
                // "PUT_URLENC" sends a form body by PUT.
                bool useMethodPut = ch.HttpMethodFormat.StartsWith("PUT", StringComparison.OrdinalIgnoreCase);
                HttpContent content;
                if (ch.HttpMethodFormat.Contains("URLENC", StringComparison.OrdinalIgnoreCase))
                {
                    content = new FormUrlEncodedContent(channelFields);
                }
                else
                {
                    string jsonBody = BuildJsonPayload(channelFields);
                    content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                }
                // The request goes to the target URL itself, with no trailing-slash trimming and
                // no added path.
                using var req = new HttpRequestMessage(useMethodPut ? HttpMethod.Put : HttpMethod.Post, host) { Content = content };
                using var res = await SharedHttp.SendAsync(req).ConfigureAwait(false);
            }
            else if (outType == ScoreboardOutputType.NewTekTriCaster)
            {
                string host = ch.TargetHostOrUrl.Trim();
                if (!host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    host = "http://" + host;
                host = host.TrimEnd('/');

                // One GET per changed field to the /v1/datalink path, with the raw padded key and
                // value as query parameters.
                await SendChangedFieldsAsync(ch, channelFields, sendAllFields, kv =>
                    $"{host}/v1/datalink?key={Uri.EscapeDataString(kv.Key)}&value={Uri.EscapeDataString(kv.Value)}"
                ).ConfigureAwait(false);
            }
            else if (outType == ScoreboardOutputType.CasparCgApi)
            {
                // The default port is 5250 and the default layer "1-10".
                ParseHostPort(ch.TargetHostOrUrl, 5250, out string host, out int port);
                string layer = string.IsNullOrWhiteSpace(ch.CasparChannelLayer) ? "1-10" : ch.CasparChannelLayer.Trim();
                
                var sbXml = new StringBuilder("<templateData>");
                foreach (var kv in channelFields)
                {
                    // Only values are XML-escaped. Keys go into the id attribute as they are.
                    sbXml.Append($"<componentData id=\"{kv.Key}\"><data id=\"text\" value=\"{SecurityElement.Escape(kv.Value)}\"/></componentData>");
                }
                sbXml.Append("</templateData>");
                
                // Inner quotes are backslash-escaped so the whole XML can sit inside the quoted
                // command argument. The command ends with CRLF.
                string escapedXml = sbXml.ToString().Replace("\"", "\\\"");
                string casparCmd = $"CG {layer} UPDATE 1 \"{escapedXml}\"\r\n";
                
                await SendTcpAsync(host, port, Encoding.UTF8.GetBytes(casparCmd)).ConfigureAwait(false);
            }
            else if (outType == ScoreboardOutputType.UdpSocket)
            {
                // One JSON datagram per send. UDP gives no delivery confirmation, so the channel
                // counts as successful once the datagram is handed off.
                ParseHostPort(ch.TargetHostOrUrl, 9000, out string host, out int port);
                using var udp = new UdpClient();
                string payloadStr = BuildJsonPayload(channelFields);
                byte[] bytes = Encoding.UTF8.GetBytes(payloadStr);
                await udp.SendAsync(bytes, bytes.Length, host, port).ConfigureAwait(false);
            }
            else if (outType == ScoreboardOutputType.TcpSocket)
            {
                ParseHostPort(ch.TargetHostOrUrl, 9000, out string host, out int port);
                string payloadStr = BuildJsonPayload(channelFields);
                // Newline-terminated JSON over a fresh TCP connection, to port 9000 unless the
                // target gives a port.
                await SendTcpAsync(host, port, Encoding.UTF8.GetBytes(payloadStr + "\n")).ConfigureAwait(false);
            }
            else if (outType == ScoreboardOutputType.FibaJsonTcp)
            {
                ParseHostPort(ch.TargetHostOrUrl, 9000, out string host, out int port);
                // Built from the unpadded, unmapped raw fields, so this channel's padding and
                // mapping do not affect it.
                string fibaStr = ScoreboardProtocolService.BuildFibaJsonFromFields(rawFields);
                await SendTcpAsync(host, port, Encoding.UTF8.GetBytes(fibaStr + "\n")).ConfigureAwait(false);
            }
            else if (outType == ScoreboardOutputType.Ascii26Out)
            {
                ParseHostPort(ch.TargetHostOrUrl, 9001, out string host, out int port);
                
                // A shot clock that is missing or non-numeric becomes -1 and is later passed as
                // null. Unparseable counters default to 0.
                int shotClock = int.TryParse(rawFields.GetValueOrDefault("ShotClock", ""), out int shotVal) ? shotVal : -1;
                int homeScore = int.TryParse(rawFields.GetValueOrDefault("HomeScore", "0"), out int homeScoreVal) ? homeScoreVal : 0;
                int awayScore = int.TryParse(rawFields.GetValueOrDefault("AwayScore", "0"), out int awayScoreVal) ? awayScoreVal : 0;
                int homeFouls = int.TryParse(rawFields.GetValueOrDefault("HomeFouls", "0"), out int homeFoulsVal) ? homeFoulsVal : 0;
                int awayFouls = int.TryParse(rawFields.GetValueOrDefault("AwayFouls", "0"), out int awayFoulsVal) ? awayFoulsVal : 0;
                int homeTimeouts = int.TryParse(rawFields.GetValueOrDefault("HomeTimeouts", "0"), out int homeTimeoutsVal) ? homeTimeoutsVal : 0;
                int awayTimeouts = int.TryParse(rawFields.GetValueOrDefault("AwayTimeouts", "0"), out int awayTimeoutsVal) ? awayTimeoutsVal : 0;
                // Only the digits of the period are kept, so "Q3" becomes 3. A value with no
                // digits becomes 1.
                int period = int.TryParse(new string(rawFields.GetValueOrDefault("Period", "1").Where(char.IsDigit).ToArray()), out int periodVal) ? periodVal : 1;
                
                string rawTime = rawFields.GetValueOrDefault("Time", "00:00");
                int min = 0, sec = 0;
                // The time is split on both ':' and '.'. For example, "12:34" gives min 12, sec 34
                // and mode ":H". "5.3" gives min 5, sec 3, mode ":I", and then sec 30 after the
                // multiply below. A single part such as "45" leaves both at 0.
                var parts = rawTime.Split(':', '.');
                if (parts.Length >= 2)
                {
                    int.TryParse(parts[0], out min);
                    int.TryParse(parts[1], out sec);
                }
                string timerMode = rawTime.Contains('.') ? ":I" : ":H";
                if (timerMode == ":I") sec *= 10;

                // Horn is on only for the exact value "1".
                bool horn = rawFields.GetValueOrDefault("Horn", "0") == "1";
                
                string ascii = ScoreboardProtocolService.BuildAscii26Frame(timerMode, horn, min, sec, homeScore, homeFouls, homeTimeouts, awayScore, awayFouls, awayTimeouts, period, shotClock < 0 ? null : shotClock);
                using var udp = new UdpClient();
                byte[] bytes = Encoding.ASCII.GetBytes(ascii + "\r\n");
                await udp.SendAsync(bytes, bytes.Length, host, port).ConfigureAwait(false);
            }
        }

        private static void ParseHostPort(string input, int defaultPort, out string host, out int port)
        {
            host = "127.0.0.1";
            port = defaultPort;
            if (string.IsNullOrWhiteSpace(input)) return;
            string cleaned = input.Replace("http://", "").Replace("https://", "").Replace("udp://", "").Replace("tcp://", "").Trim();
            int colonIdx = cleaned.LastIndexOf(':');
            if (colonIdx > 0)
            {
                if (int.TryParse(cleaned.Substring(colonIdx + 1), out int p))
                {
                    host = cleaned.Substring(0, colonIdx);
                    port = p;
                    return;
                }
            }
            host = cleaned;
        }

        // === XML / JSON / CSV Payload serializers ===
        public static string BuildXmlPayload(Dictionary<string, string> fields)
        {
            // Produces one item element holding every field plus an UpdatedAt stamp in local time
            // with milliseconds.
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<scoreboard>");
            sb.AppendLine("  <item>");
            foreach (var kv in fields)
            {
                // Tag names keep only letters and digits, so "Home Score!" becomes HomeScore. A
                // key with none of these becomes Field.
                string tag = new string(kv.Key.Where(char.IsLetterOrDigit).ToArray());
                if (string.IsNullOrEmpty(tag)) tag = "Field";
                string val = SecurityElement.Escape(kv.Value ?? "") ?? "";
                sb.AppendLine($"    <{tag}>{val}</{tag}>");
            }
            sb.AppendLine($"    <UpdatedAt>{DateTime.Now:HH:mm:ss.fff}</UpdatedAt>");
            sb.AppendLine("  </item>");
            sb.AppendLine("</scoreboard>");
            return sb.ToString();
        }

        /// <summary>
        /// Serializes the fields as an indented JSON object, adding a Unix-millisecond "timestamp".
        /// Because keys are compared case-insensitively, a field named timestamp in any casing is
        /// replaced.
        /// </summary>
        public static string BuildJsonPayload(Dictionary<string, string> fields)
        {
            var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in fields)
            {
                dict[kv.Key] = kv.Value ?? "";
            }
            dict["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Produces a header line and one data line, in the dictionary's order. Header keys are
        /// written as they are. Every value is quoted with inner quotes doubled, so He said "hi"
        /// becomes "He said ""hi""".
        /// </summary>
        public static string BuildCsvPayload(Dictionary<string, string> fields)
        {
            var keys = fields.Keys.ToList();
            string header = string.Join(",", keys);
            string row = string.Join(",", keys.Select(k => "\"" + (fields[k] ?? "").Replace("\"", "\"\"") + "\""));
            return header + Environment.NewLine + row + Environment.NewLine;
        }

        /// <summary>
        /// Rebuilds the global mapping from the twelve built-in keys plus any non-blank custom
        /// keys, each mapped to key + ".Text". It also clears every channel's own mapping, so
        /// resolution falls back to the global table.
        /// </summary>
        public void ResetDefaultMappings(IEnumerable<string>? customFieldKeys = null)
        {
            GlobalFieldMapping.Clear();
            var baseKeys = new[] { "Time", "ShotClock", "HomeScore", "AwayScore", "Period", "HomeName", "AwayName", "HomeFouls", "AwayFouls", "HomeTimeouts", "AwayTimeouts", "Possession" };
            foreach (var k in baseKeys)
            {
                GlobalFieldMapping[k] = k + ".Text";
            }
            if (customFieldKeys != null)
            {
                foreach (var ck in customFieldKeys)
                {
                    if (!string.IsNullOrWhiteSpace(ck)) GlobalFieldMapping[ck] = ck + ".Text";
                }
            }
            // The next dispatch clears the sent-value memory only if the resulting global mapping
            // differs from the last one it saw.
            foreach (var c in Channels) c.FieldMapping.Clear();
        }

        /// <summary>
        /// Global entries are merged in rather than replacing the table, and blank values are
        /// ignored. The channel list is replaced only when the array deserializes to a non-null
        /// list.
        /// </summary>
        public void ImportFromJsonElement(JsonElement root)
        {
            try
            {
                if (root.TryGetProperty("global_field_mapping", out var gm) && gm.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in gm.EnumerateObject())
                    {
                        string? val = p.Value.GetString();
                        // A non-string value makes GetString throw. The catch below then abandons
                        // the rest of the import, keeping entries already merged.
                        if (!string.IsNullOrWhiteSpace(val)) GlobalFieldMapping[p.Name] = val;
                    }
                }
                if (root.TryGetProperty("output_channels", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    var list = JsonSerializer.Deserialize<List<ScoreboardOutputChannel>>(arr.GetRawText());
                    if (list != null)
                    {
                        Channels.Clear();
                        Channels.AddRange(list);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Releases only the HTTP listener. Sends that are still running in the background are not
        /// awaited.
        /// </summary>
        public void Dispose()
        {
            StopHttpService();
        }
    }
}
