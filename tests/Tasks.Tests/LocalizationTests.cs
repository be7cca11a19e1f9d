/*
 * Checks how a LocalizationBase subclass picks a text for a culture name, and how Get uses the
 * current culture and falls back to defaults for unknown keys.
 */
using Platform.Localization;
using System.Globalization;

namespace Tasks.Tests;

public class LocalizationTests
{
    private class Texts : LocalizationBase
    {
        public Texts() => Localizations["Hello"] = new LocalizationEntry(404, "name", new() { ["en"] = "Hello", ["de"] = "Hallo", ["de-CH"] = "Grüezi" });
    }

    /// <summary>
    /// de-AT has no text of its own, so it drops to de. DE matches de despite its case. fr-FR
    /// matches nothing, so it gets en, the first text.
    /// </summary>
    [Theory]
    [InlineData("de-CH", "Grüezi")]
    [InlineData("de-AT", "Hallo")]
    [InlineData("DE", "Hallo")]
    [InlineData("fr-FR", "Hello")]
    public void GetItem_FallsBackFromRegionToLanguageToTheFirstText(string language, string expected)
    {
        var texts = new Texts();
        var item = texts.GetItem("Hello", language, texts.GetEntry("Hello"));

        Assert.Equal(expected, (string)item);
        Assert.Equal(("Hello", 404, "name"), (item.Id, item.HttpStatusCode, item.Target));
    }

    [Fact]
    public void Get_UsesTheCurrentCulture_AndTheDefaultForUnknownKeys()
    {
        var texts = new Texts();
        var culture = CultureInfo.CurrentCulture;
        // The culture is restored in finally so the change cannot reach other tests.
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-AT");
            Assert.Equal("Hallo", texts.Get("Hello"));
            Assert.Equal("fallback", texts.Get("Missing", "fallback"));
            Assert.Null((string)texts.GetItem("Missing"));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
