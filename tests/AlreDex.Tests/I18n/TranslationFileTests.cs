/*
 * Checks the translation JSON files copied beside the test assembly against the code that reads
 * them. Keys are gathered by scanning the desktop's C# sources with regular expressions, adding
 * the key families built at run time and an optional shared list; every supported language must
 * then give each key a text whose placeholders match the English text. The installer's T("...")
 * keys are checked the same way under "installer.", and I18nService is switched to German and
 * back. Tests in the Language collection never run at the same time as one another, which matters
 * because the language is global state.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using AlreDex.Desktop.Services;
using AlreDex.Desktop.Vision;

namespace AlreDex.Tests.I18n;

[Collection("Language")]
public class TranslationFileTests
{
    /// <summary>
    /// Computed once per run; when no AlreDex.sln is found above the output folder, the type fails
    /// to initialize.
    /// </summary>
    private static readonly string RepoRoot = FindRepoRoot();

    // The files the build copies beside the executable (and here beside the test assembly).
    private static JsonElement Load(string lang)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "i18n", lang + ".json");
        Assert.True(File.Exists(path), $"{lang}.json is not beside the assembly");
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // Clone gives an element that stays valid after the JsonDocument is disposed at the end of
        // this method.
        return doc.RootElement.Clone();
    }

    // Walks the dotted key the way I18nService.ResolveKey does; null when it does not reach a text.
    private static string? Resolve(JsonElement root, string dotKey)
    {
        foreach (string part in dotKey.Split('.'))
        {
            // A step fails on a non-object or a missing part: "ocr.no_digits" reads
            // root["ocr"]["no_digits"] and must end on a string.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(part, out root)) return null;
        }
        return root.ValueKind == JsonValueKind.String ? root.GetString() : null;
    }

    /// <summary>
    /// Sorted, so order in the sentence does not matter, but duplicates are kept: "{count} of
    /// {total}" gives ["{count}", "{total}"], and a text with {count} twice must have it twice.
    /// </summary>
    private static string[] Placeholders(string text) =>
        Regex.Matches(text, @"\{[^{}]*\}").Select(m => m.Value).Order().ToArray();

    // Every key the desktop reads: literal keys in the sources, LicenseWindow's "licensing." prefix helper,
    // and the families built at run time.
    private static readonly Lazy<SortedSet<string>> CodeKeys = new(() =>
    {
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        // Only quoted strings with a listed prefix that end on a letter or digit count, so
        // "nav.home" is taken but a prefix such as "licensing.state_" is not.
        var literal = new Regex("\"((?:app|capture|firebase|hardware|license|licensing|nav|ocr|output|protocol|scoreboard|tabs|wizard)\\.[A-Za-z0-9_.]*[A-Za-z0-9])\"");
        string src = Path.Combine(RepoRoot, "001_AlreDexDesktop", "src");
        foreach (string file in Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories))
        {
            foreach (string line in File.ReadLines(file))
            {
                if (line.TrimStart().StartsWith("//") || line.Contains("Path.Combine")) continue; // comments, file names
                foreach (Match m in literal.Matches(line)) keys.Add(m.Groups[1].Value);
                // Only bare T( calls count here, not those after a word character or dot such as
                // I18nService.T(.
                if (Path.GetFileName(file) == "LicenseWindow.xaml.cs" && Regex.IsMatch(line, @"(?<![\w.])T\("))
                {
                    // Takes T("name") and both strings of a cond ? "a" : "b" on such a line, each
                    // prefixed with "licensing.".
                    foreach (Match m in Regex.Matches(line, @"(?<![\w.])T\(""(\w+)""|\? ""(\w+)"" : ""(\w+)"""))
                        foreach (Group g in m.Groups.Values.Skip(1).Where(g => g.Success)) keys.Add("licensing." + g.Value);
                }
                // Checked in every source file: AddField("Period" gives "protocol.fields.Period".
                foreach (Match m in Regex.Matches(line, @"AddField\(""(\w+)""")) keys.Add("protocol.fields." + m.Groups[1].Value);
            }
        }
        foreach (string f in DratebexVisionEngine.StandardFieldNames) keys.Add("ocr.field_names." + f);
        // Each family takes a _title and a _body key: 2 x (5 + 7 + 2) = 28 keys, then 2 plan and 3
        // err keys.
        foreach (string part in new[] { "title", "body" })
        {
            foreach (string kind in new[] { "no_connection", "bad_answer", "update", "device_key", "banned" })
                keys.Add($"licensing.problem_{kind}_{part}");
            foreach (string state in new[] { "trial", "active", "license_expired", "suspended", "no_trial", "trial_ready", "expired" })
                keys.Add($"licensing.state_{state}_{part}");
            foreach (string lockKind in new[] { "banned", "offline" }) keys.Add($"licensing.lock_{lockKind}_{part}");
        }
        foreach (string plan in new[] { "trial", "pro" }) keys.Add("licensing.plan_" + plan);
        foreach (string code in new[] { "no_connection", "bad_answer", "server_error" }) keys.Add("licensing.err_" + code);
        string listed = Path.Combine(RepoRoot, "..", "shared", "i18n-keys.txt");
        // The list sits beside the repository root; lines are trimmed and blank ones dropped.
        if (File.Exists(listed)) keys.UnionWith(File.ReadLines(listed).Select(l => l.Trim()).Where(l => l.Length > 0));
        return keys;
    });

    /// <summary>
    /// One theory case for each supported language.
    /// </summary>
    public static TheoryData<string> Languages => new(I18nService.SupportedLanguages);

    [Theory]
    [MemberData(nameof(Languages))]
    public void EveryKeyTheCodeReadsHasATextWithTheEnglishPlaceholders(string lang)
    {
        JsonElement en = Load("en"), file = Load(lang);
        var missing = new List<string>();
        var badPlaceholders = new List<string>();
        foreach (string key in CodeKeys.Value)
        {
            string? text = Resolve(file, key);
            // A text equal to its own key counts as missing, as does a blank one.
            if (string.IsNullOrWhiteSpace(text) || text == key) { missing.Add(key); continue; }
            string? english = Resolve(en, key);
            // Placeholders are compared only where English has the key.
            if (english != null && !Placeholders(english).SequenceEqual(Placeholders(text))) badPlaceholders.Add(key);
        }
        // A floor of 550 makes a scan that finds next to nothing fail rather than pass.
        Assert.True(CodeKeys.Value.Count > 550, $"only {CodeKeys.Value.Count} keys gathered");
        Assert.True(missing.Count == 0, $"{lang}: {missing.Count} keys without text: {string.Join(", ", missing)}");
        Assert.True(badPlaceholders.Count == 0, $"{lang}: placeholders differ from English: {string.Join(", ", badPlaceholders)}");

        // Texts the code inspects: a value starting with "[" means "no reading"; ErrorText cuts " ()" out of err_generic.
        Assert.StartsWith("[", Resolve(file, "ocr.no_digits"));
        Assert.Contains(" ({code})", Resolve(file, "licensing.err_generic"));
        // Both texts must differ in every language.
        Assert.NotEqual(Resolve(file, "output.state_active"), Resolve(file, "output.state_passive"));
    }

    [Theory]
    [MemberData(nameof(Languages))]
    public void InstallerObjectHoldsEveryKeyTheInstallerReads(string lang)
    {
        string installer = File.ReadAllText(Path.Combine(RepoRoot, "002_AlreDexInstaller", "src", "InstallerWindow.xaml.cs"));
        // The same bare-T( rule as for LicenseWindow; Distinct drops repeated calls.
        string[] keys = Regex.Matches(installer, @"(?<![\w.])T\(""(\w+)""").Select(m => m.Groups[1].Value).Distinct().ToArray();
        Assert.True(keys.Length >= 16, $"only {keys.Length} installer keys found");
        JsonElement file = Load(lang);
        // Here only a non-blank text is required; placeholders are not compared.
        string[] missing = keys.Where(k => string.IsNullOrWhiteSpace(Resolve(file, "installer." + k))).ToArray();
        Assert.True(missing.Length == 0, $"{lang}: installer keys without text: {string.Join(", ", missing)}");
    }

    [Fact]
    public void SetLanguageGermanMakesTAnswerGermanAndRaisesLanguageChanged()
    {
        const string key = "app.exit_confirm_message";
        string german = Resolve(Load("de"), key)!;
        string previous = I18nService.CurrentLanguage;
        int raised = 0;
        void OnChanged() => raised++;
        I18nService.LanguageChanged += OnChanged;
        try
        {
            // The padded, upper-case code is expected to come out as "de", with one
            // LanguageChanged event.
            I18nService.SetLanguage(" DE ");
            Assert.Equal(1, raised);
            Assert.Equal("de", I18nService.CurrentLanguage);
            Assert.Equal(german, I18nService.T(key));
            // Comparing with English shows that T really switched language.
            Assert.NotEqual(Resolve(Load("en"), key), I18nService.T(key));
        }
        finally
        {
            // Unsubscribing and restoring the language leave the global state as other tests found
            // it.
            I18nService.LanguageChanged -= OnChanged;
            I18nService.SetLanguage(previous);
        }
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "AlreDex.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("repository root not found");
    }
}
