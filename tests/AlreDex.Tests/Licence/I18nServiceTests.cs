using AlreDex.Desktop.Services;

namespace AlreDex.Tests.Licence;

/// <summary>Reads the test dictionaries copied beside the test assembly (i18n/de.json, en.json, tr.json).</summary>
[Collection("Language")]
public class I18nServiceTests
{
    [Theory]
    [InlineData("de", "test_i18n.everywhere", "Überall")]
    [InlineData("de", "test_i18n.en_tr", "Everywhere but German")]
    [InlineData("de", "test_i18n.tr_only", "Sadece Türkçe")]
    [InlineData("de", "test_i18n.nowhere", "test_i18n.nowhere")]
    [InlineData("fr", "test_i18n.everywhere", "Everywhere")]
    public void FallsBackFromTheLanguageToEnglishThenTurkishThenTheKey(string language, string key, string expected)
    {
        var before = I18nService.CurrentLanguage;
        try
        {
            I18nService.SetLanguage(language);
            Assert.Equal(expected, I18nService.T(key));
        }
        finally
        {
            I18nService.SetLanguage(before);
        }
    }

    [Fact]
    public void FillsNamedParameters()
    {
        Assert.Equal("Ada, your 3 days: Ada", I18nService.T("test_i18n.greeting",
            new Dictionary<string, string> { ["name"] = "Ada", ["days"] = "3" }));
    }
}
