/*
 * Checks the lookup order and parameter filling of I18nService.T. TranslateWith swaps small test
 * dictionaries into the service's private static _dictionaries through reflection and translates
 * one key. It then reloads the shipped dictionaries and restores the earlier language. The class
 * shares the "Language" collection, so no other test runs while the swapped state is in place.
 */
using System.Reflection;
using System.Text.Json;
using AlreDex.Desktop.Services;

namespace AlreDex.Tests.Licence;

/// <summary>
/// The shipped files hold every key in every language, so the fallback steps are shown on small
/// dictionaries put in place of the loaded ones; LoadAllDictionaries then reads the shipped files back.
/// </summary>
[Collection("Language")]
public class I18nServiceTests
{
    private static readonly (string Lang, string Json)[] TestDictionaries =
    {
        ("de", """{ "test_i18n": { "everywhere": "Überall" } }"""),
        ("en", """{ "test_i18n": { "everywhere": "Everywhere", "en_tr": "Everywhere but German", "greeting": "{name}, your {days} days: {name}" } }"""),
        ("tr", """{ "test_i18n": { "everywhere": "Her yerde", "en_tr": "Almanca hariç", "tr_only": "Sadece Türkçe" } }"""),
    };

    private static string TranslateWith(string language, string key, Dictionary<string, string>? parameters = null)
    {
        var before = I18nService.CurrentLanguage;
        try
        {
            // The language is set before the swap, so the dictionaries that T reads afterwards are
            // the test ones.
            I18nService.SetLanguage(language);
            var loaded = (Dictionary<string, JsonElement>)typeof(I18nService)
                .GetField("_dictionaries", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            loaded.Clear();
            // Clone detaches each root element from its JsonDocument, so the element stays usable
            // after the document is gone.
            foreach (var (lang, json) in TestDictionaries) loaded[lang] = JsonDocument.Parse(json).RootElement.Clone();
            return I18nService.T(key, parameters);
        }
        finally
        {
            I18nService.LoadAllDictionaries();
            I18nService.SetLanguage(before);
        }
    }

    /// <summary>
    /// German lacks en_tr and tr_only, so these come from English and Turkish. The key nowhere is
    /// in no dictionary, so the key itself is returned. fr has no dictionary at all and falls to
    /// English.
    /// </summary>
    [Theory]
    [InlineData("de", "test_i18n.everywhere", "Überall")]
    [InlineData("de", "test_i18n.en_tr", "Everywhere but German")]
    [InlineData("de", "test_i18n.tr_only", "Sadece Türkçe")]
    [InlineData("de", "test_i18n.nowhere", "test_i18n.nowhere")]
    [InlineData("fr", "test_i18n.everywhere", "Everywhere")]
    public void FallsBackFromTheLanguageToEnglishThenTurkishThenTheKey(string language, string key, string expected)
    {
        Assert.Equal(expected, TranslateWith(language, key));
    }

    [Fact]
    public void FillsNamedParameters()
    {
        // {name} appears twice in the template, and both occurrences must be filled.
        Assert.Equal("Ada, your 3 days: Ada", TranslateWith("en", "test_i18n.greeting",
            new Dictionary<string, string> { ["name"] = "Ada", ["days"] = "3" }));
    }
}
