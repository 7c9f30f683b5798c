/*
 * Gives a Windows machine a persisted RSA-2048 signing key and a set of salted hardware hashes
 * that describe it. Load first opens or creates a named CNG key, trying the TPM provider before
 * the software key store. HardwareFacts then reads WMI, the registry and the TPM endorsement key,
 * normalizes each value and drops placeholders. The values that remain become HMAC-hashed signals,
 * and a plain summary is built alongside them. The key id is derived from the public key, Sign
 * makes PKCS#1 SHA-256 signatures with a short retry for TPM keys, and Dispose can delete the
 * persisted key.
 */
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AlreDex.Desktop.Services;

/// <summary>
/// Device fingerprint signer. A fingerprint is 2048-bit RSA: the public half is the key id
/// sent with every message, the private half signs messages.
///
/// Preference order:
///   1. TPM NCrypt key.
///   2. Software NCrypt key in the Windows key store — used when the computer has no TPM.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    /// <summary>
    /// Name of the persisted CNG key; reusing the same name on later runs opens the existing key
    /// instead of creating one, so KeyId stays the same across launches.
    /// </summary>
    public const string DefaultKeyName = "AGBSP-K1";
    /// <summary>
    /// HMAC key for HashSignal; hashes are only comparable with a server that uses these exact
    /// bytes, so changing the string changes every signal hash.
    /// </summary>
    private static readonly byte[] SignalSalt = Encoding.UTF8.GetBytes("DRATEBEX-Scoreboard-Signals-v1");

    private readonly RSA _key;
    private readonly CngKey? _cngKey;
    /// <summary>
    /// Set only through Load; ForTest passes false and has no CNG key, so test identities never
    /// delete anything.
    /// </summary>
    private readonly bool _deleteOnDispose;

    public string KeyStore { get; }
    public byte[] PublicKey { get; }
    public string KeyId { get; }
    public IReadOnlyList<DeviceSignal> Signals { get; }
    public IReadOnlyDictionary<string, object> Summary { get; }

    private DeviceIdentity(RSA key, CngKey? cngKey, string keyStore,
                           IReadOnlyList<DeviceSignal> signals,
                           IReadOnlyDictionary<string, object> summary, bool deleteOnDispose)
    {
        _key = key;
        _cngKey = cngKey;
        _deleteOnDispose = deleteOnDispose;
        KeyStore = keyStore;
        // The public key is exported once as DER SubjectPublicKeyInfo; KeyId hashes exactly these
        // bytes, giving 64 lowercase hex characters.
        PublicKey = key.ExportSubjectPublicKeyInfo();
        KeyId = Convert.ToHexString(SHA256.HashData(PublicKey)).ToLowerInvariant();
        Signals = signals;
        Summary = summary;
    }

    /// <summary>Load (or create) the per-machine fingerprint key and collect hardware signals.</summary>
    public static DeviceIdentity Load(string keyName = DefaultKeyName, bool deleteKeyOnDispose = false)
    {
        // The key is opened before hardware is read, and the store it landed in ("tpm" or
        // "software") feeds the summary's tpm and key_store fields.
        var (key, cngKey, store) = OpenOrCreateKey(keyName);
        var facts = HardwareFacts.Read();
        return new DeviceIdentity(key, cngKey, store, facts.Signals(), facts.Summary(store), deleteKeyOnDispose);
    }

    /// <summary>Build an identity from explicit raw signal strings. Only used by tests.</summary>
    public static DeviceIdentity ForTest(IEnumerable<(string kind, string raw)> values,
                                         string computerName = "TEST-PC", bool vm = false)
    {
        // Model is chosen so the vm flag in Summary matches VMWARE when vm is true; the values
        // still go through Add, so tests get the same normalization and junk filtering as real
        // reads.
        var facts = new HardwareFacts { ComputerName = computerName, Maker = "Test",
                                        Model = vm ? "VMware Virtual Platform" : "Test Box" };
        foreach (var (kind, raw) in values)
        {
            facts.Add(kind, raw);
        }

        // An in-memory key that is never persisted, reported as "software".
        return new DeviceIdentity(RSA.Create(2048), null, "software", facts.Signals(),
                                  facts.Summary("software"), false);
    }

    public byte[] Sign(byte[] data)
    {
        // Retries apply only to a TPM-backed key: attempts 1 and 2 swallow a
        // CryptographicException and wait 300 ms, while on attempt 3 the filter is false and the
        // exception reaches the caller. A software key throws on its first failure.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                return _key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException) when (attempt < 3 && KeyStore == "tpm")
            {
                Thread.Sleep(300);
            }
        }

        return _key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>Server-comparable hash: HMAC-SHA256(normalized value). Normalization happens in Add().</summary>
    public static string HashSignal(string kind, string normalizedValue)
    {
        // The message is the kind and value joined by a colon, e.g. kind "mac" with "001A2B3C4D5E"
        // hashes "mac:001A2B3C4D5E", so equal values of different kinds hash differently; output
        // is lowercase hex.
        using var hmac = new HMACSHA256(SignalSalt);
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(kind + ":" + normalizedValue))).ToLowerInvariant();
    }

    /// <summary>
    /// Open an RSA-2048 key persisted in CNG. TPM first, software fallback.
    /// Creating the key on the TPM is tried up to five times before falling back.
    /// </summary>
    private static (RSA key, CngKey? cngKey, string store) OpenOrCreateKey(string keyName)
    {
        // An existing key is looked for in the TPM provider first, then in the software provider;
        // the first provider holding the name wins, and a provider that throws is skipped.
        foreach (var (provider, store) in new[]
        {
            (CngProvider.MicrosoftPlatformCryptoProvider, "tpm"),
            (CngProvider.MicrosoftSoftwareKeyStorageProvider, "software"),
        })
        {
            try
            {
                if (CngKey.Exists(keyName, provider))
                {
                    var existing = CngKey.Open(keyName, provider);
                    return (new RSACng(existing), existing, store);
                }
            }
            catch (CryptographicException)
            {
                // This provider can't be opened here — try the next one.
            }
        }

        // Create: TPM → software.
        for (int attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                var tpmParams = new CngKeyCreationParameters
                {
                    Provider = CngProvider.MicrosoftPlatformCryptoProvider,
                };
                // The key length property is the BitConverter bytes of the int 2048.
                tpmParams.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
                var cngKey = CngKey.Create(CngAlgorithm.Rsa, keyName, tpmParams);
                AppLog.Info($"License setup ready (a{attempt})");
                return (new RSACng(cngKey), cngKey, "tpm");
            }
            catch (CryptographicException ex)
            {
                // The HResult is logged in hex. The two codes checked below end TPM attempts at
                // once, and any other error waits 500 ms and retries. After five tries in all, or
                // after such a break, the software store is used.
                AppLog.Warn($"License setup retry {attempt} (0x{ex.HResult:X8})");
                // No usable TPM; stop retrying TPM.
                if (ex.HResult == unchecked((int)0x80090035) || ex.HResult == unchecked((int)0x80090029))
                {
                    break;
                }

                Thread.Sleep(500);
            }
        }

        try
        {
            // The software key is created non-exportable and limited to signing; if this also
            // fails the exception is logged and rethrown, so Load fails.
            var swParams = new CngKeyCreationParameters
            {
                Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Signing,
            };
            swParams.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
            var cngKey = CngKey.Create(CngAlgorithm.Rsa, keyName, swParams);
            AppLog.Info("License setup ready (b)");
            return (new RSACng(cngKey), cngKey, "software");
        }
        catch (CryptographicException ex)
        {
            AppLog.Error("License setup failed", ex);
            throw;
        }
    }

    public void Dispose()
    {
        // Deleting removes the persisted key from its store, so the next Load creates a new key
        // with a new KeyId; a failed delete is ignored so the handles are still disposed.
        if (_deleteOnDispose && _cngKey != null)
        {
            try { _cngKey.Delete(); }
            catch (CryptographicException) { }
        }

        _key.Dispose();
        _cngKey?.Dispose();
    }

    // ------------------------------------------------------------------ hardware facts

    /// <summary>
    /// Raw hardware values, grouped by kind, with normalization and junk filtering.
    /// </summary>
    private sealed class HardwareFacts
    {
        /// <summary>
        /// Distinct (kind, normalized value) pairs in insertion order; the same serial reported
        /// twice is kept once.
        /// </summary>
        private readonly List<(string kind, string value)> _values = new();
        /// <summary>
        /// Kinds that had at least one rejected value; a kind can appear here and still have good
        /// values in _values.
        /// </summary>
        private readonly HashSet<string> _junk = new();

        public string ComputerName = Environment.MachineName;
        public string Maker = "";
        public string Model = "";
        public string Board = "";
        public string Cpu = "";
        public string DiskModel = "";
        public string RamGb = "";
        public string Tpm = "none";

        /// <summary>
        /// Matched against the normalized, uppercased value, so the ^ and $ anchors apply to the
        /// whole value; e.g. "To be filled by O.E.M." becomes "TO BE FILLED BY O.E.M." and matches.
        /// </summary>
        private static readonly Regex JunkWords = new(
            "TO BE FILLED|DEFAULT STRING|NOT APPLICABLE|NOT SPECIFIED|NOT AVAILABLE|SYSTEM SERIAL"
            + "|BASE ?BOARD SERIAL|CHASSIS SERIAL|SERIAL ?NUMBER|^NONE$|^N/?A$|^OEM|O\\.E\\.M"
            + "|INVALID|UNKNOWN|^DEFAULT$|^EMPTY$|^NULL$|123456789|^0X0+$",
            RegexOptions.Compiled);

        /// <summary>
        /// SMBIOS placeholders some OEMs ship in the System UUID field. Exact matches only.
        /// </summary>
        private static readonly HashSet<string> JunkUuids = new()
        {
            "03000200-0400-0500-0006-000700080009",
            "00020003-0004-0005-0006-000700080009",
            "00000000-0000-0000-0000-000000000000",
            "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
        };

        public void Add(string kind, string? raw)
        {
            // A null or empty raw value normalizes to the empty string, which IsJunk rejects by
            // length, so a missing property only adds its kind to the junk set.
            string v = Normalize(kind, raw);
            if (IsJunk(kind, v))
            {
                _junk.Add(kind);
                return;
            }

            if (!_values.Contains((kind, v)))
            {
                _values.Add((kind, v));
            }
        }

        private static string Normalize(string kind, string? raw)
        {
            // Trims, uppercases and collapses whitespace runs to one space. For disk, mac and tpm
            // the separators are removed as well, e.g. "00:1a:2b:3c:4d:5e" becomes "001A2B3C4D5E".
            // Other kinds, uuid included, keep their hyphens, which is why JunkUuids holds
            // hyphenated uppercase forms.
            var v = Regex.Replace((raw ?? "").Trim().ToUpperInvariant(), @"\s+", " ");
            return kind is "disk" or "mac" or "tpm" ? Regex.Replace(v, @"[\s:\-.]", "") : v;
        }

        private static bool IsJunk(string kind, string v)
        {
            // Checks run on the value without spaces, colons, hyphens, dots and underscores: fewer
            // than four characters, or a single repeated character such as "FFFFFFFF", is rejected
            // before any kind-specific rule.
            var alnum = Regex.Replace(v, @"[\s:\-._]", "");
            if (alnum.Length < 4)
            {
                return true;
            }

            if (alnum.Distinct().Count() <= 1)
            {
                return true;
            }

            // Compares v rather than alnum, so only an exact hyphenated match is rejected.
            if (kind == "uuid" && JunkUuids.Contains(v))
            {
                return true;
            }

            // "000000000000" is what a NIC returns when no address is assigned.
            if (kind == "mac" && (alnum.Length != 12 || alnum == "000000000000"))
            {
                // A MAC must have exactly 12 characters once separators are gone; any other length
                // is rejected.
                return true;
            }

            // tpm and mguid values are exempt from the placeholder words.
            return kind != "tpm" && kind != "mguid" && JunkWords.IsMatch(v);
        }

        /// <summary>
        /// Each signal carries its kind and the HMAC hash of the value, not the value itself.
        /// </summary>
        public IReadOnlyList<DeviceSignal> Signals() =>
            _values.Select(v => new DeviceSignal(v.kind, HashSignal(v.kind, v.value))).ToList();

        public IReadOnlyDictionary<string, object> Summary(string keyStore)
        {
            // The vm flag is a substring match of hypervisor names against maker and model
            // together.
            bool vm = Regex.IsMatch((Maker + " " + Model).ToUpperInvariant(),
                "VMWARE|VIRTUALBOX|INNOTEK|QEMU|KVM|XEN|BOCHS|PARALLELS|VIRTUAL MACHINE|HVM DOMU|VIRTUAL PLATFORM");
            return new Dictionary<string, object>
            {
                ["maker"] = Maker, ["model"] = Model, ["board"] = Board, ["cpu"] = Cpu,
                ["ram_gb"] = RamGb, ["disk_model"] = DiskModel,
                // Reported to the dashboard: what the license key is rooted in, and the
                // interface language.
                ["tpm"] = keyStore == "tpm" ? Tpm == "ek" ? "chip+id" : "chip" : "none",
                ["os"] = RuntimeInformation.OSDescription,
                ["computer_name"] = ComputerName,
                ["app_version"] = typeof(DeviceIdentity).Assembly.GetName().Version?.ToString(3) ?? "",
                ["key_store"] = keyStore,
                ["lang"] = I18nService.CurrentLanguage,
                ["vm"] = vm, ["junk"] = _junk.OrderBy(k => k).ToArray(),
            };
        }

        // ------------------------------------------------------------ raw reads

        public static HardwareFacts Read()
        {
            var facts = new HardwareFacts();

            // When a query returns several rows, scalar fields such as Maker, Model, Board and Cpu
            // keep the last row, while every row's serial is added as a signal.
            foreach (var o in Query("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem"))
            {
                facts.Maker = Str(o, "Manufacturer");
                facts.Model = Str(o, "Model");
                if (ulong.TryParse(Str(o, "TotalPhysicalMemory"), out ulong ram))
                {
                    // Bytes are divided by 2^30 and rounded, e.g. 17,179,869,184 bytes gives "16".
                    facts.RamGb = Math.Round(ram / 1073741824.0).ToString();
                }
            }

            foreach (var o in Query("SELECT UUID FROM Win32_ComputerSystemProduct"))
            {
                facts.Add("uuid", Str(o, "UUID"));
            }

            foreach (var o in Query("SELECT SerialNumber FROM Win32_BIOS"))
            {
                facts.Add("bios", Str(o, "SerialNumber"));
            }

            foreach (var o in Query("SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard"))
            {
                facts.Board = (Str(o, "Manufacturer") + " " + Str(o, "Product")).Trim();
                facts.Add("board", Str(o, "SerialNumber"));
            }

            foreach (var o in Query("SELECT Name FROM Win32_Processor"))
            {
                facts.Cpu = Str(o, "Name");
            }

            foreach (var o in Query("SELECT Index, Model, SerialNumber, InterfaceType, MediaType FROM Win32_DiskDrive"))
            {
                // Drives on a USB interface, and drives whose MediaType does not start with
                // "Fixed", are skipped and add no disk signal.
                if (Str(o, "InterfaceType").Equals("USB", StringComparison.OrdinalIgnoreCase)
                    || !Str(o, "MediaType").StartsWith("Fixed", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // DiskModel takes the first eligible disk, then is overwritten by the disk whose
                // Index is "0" if that disk is eligible.
                if (facts.DiskModel == "" || Str(o, "Index") == "0")
                {
                    facts.DiskModel = Str(o, "Model");
                }

                facts.Add("disk", Str(o, "SerialNumber"));
            }

            foreach (var o in Query("SELECT MACAddress, PNPDeviceID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
            {
                // Only adapters whose PnP id starts with PCI\ contribute MAC addresses.
                if (Str(o, "PNPDeviceID").StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase))
                {
                    facts.Add("mac", Str(o, "MACAddress"));
                }
            }

            try
            {
                // The 64-bit registry view is opened explicitly, so the value is read from the
                // same place whatever the process bitness. A missing value reaches Add as null and
                // marks mguid as junk. An access error skips Add entirely, so mguid is then
                // neither a signal nor junk.
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var sub = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                facts.Add("mguid", sub?.GetValue("MachineGuid") as string);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
            {
            }

            string? tpmEk = TpmEndorsementKeyHash();
            if (tpmEk != null)
            {
                // The EK hash arrives as uppercase hex and is normalized like any other value; Tpm
                // becomes "ek" only when a hash was read.
                facts.Add("tpm", tpmEk);
                facts.Tpm = "ek";
            }

            return facts;
        }

        private static IEnumerable<ManagementBaseObject> Query(string wql)
        {
            // Rows are copied into a list so the searcher can be disposed before callers iterate.
            // On failure the warning is logged and the rows gathered so far, possibly none, are
            // returned.
            var results = new List<ManagementBaseObject>();
            try
            {
                using var searcher = new ManagementObjectSearcher(wql);
                foreach (var mo in searcher.Get())
                {
                    results.Add(mo);
                }
            }
            catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
            {
                AppLog.Warn($"System information not read: {ex.Message}");
            }

            return results;
        }

        private static string Str(ManagementBaseObject o, string property)
        {
            try
            {
                // A missing or null property gives "", as does a ManagementException raised when
                // the property is not in the result.
                return o[property]?.ToString()?.Trim() ?? "";
            }
            catch (ManagementException)
            {
                return "";
            }
        }

        /// <summary>SHA-256 of the raw EK public as returned by NCrypt.</summary>
        private static string? TpmEndorsementKeyHash()
        {
            try
            {
                // Any nonzero NCrypt status is treated as failure and yields null, so a machine
                // without the platform provider simply has no tpm signal.
                if (NCryptOpenStorageProvider(out IntPtr provider, "Microsoft Platform Crypto Provider", 0) != 0)
                {
                    return null;
                }

                try
                {
                    // Two calls are used. The first passes no buffer to learn the size, and the
                    // second fills a buffer of that size and reports how many bytes it wrote. Only
                    // those bytes are hashed.
                    if (NCryptGetProperty(provider, "PCP_EKPUB", null, 0, out int size, 0) != 0 || size <= 0)
                    {
                        return null;
                    }

                    var buffer = new byte[size];
                    if (NCryptGetProperty(provider, "PCP_EKPUB", buffer, size, out size, 0) != 0)
                    {
                        return null;
                    }

                    return Convert.ToHexString(SHA256.HashData(buffer.AsSpan(0, size)));
                }
                finally
                {
                    // The provider handle is freed on every path once it is open, including the
                    // early null returns.
                    NCryptFreeObject(provider);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // A missing ncrypt.dll or entry point is treated like having no TPM.
                return null;
            }
        }

        /// <summary>
        /// CharSet.Unicode marshals the provider and property names as UTF-16 strings; each
        /// function returns a status where 0 means success.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptOpenStorageProvider(out IntPtr provider, string name, int flags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptGetProperty(IntPtr handle, string property, byte[]? output, int size,
                                                    out int result, int flags);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptFreeObject(IntPtr handle);
    }
}
