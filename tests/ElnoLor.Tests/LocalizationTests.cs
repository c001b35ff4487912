/*
 * Checks the localization service in English, French, German and Spanish: translated text,
 * numbered placeholders, currency format and the fallback for unknown keys. It also checks that a
 * chosen language is saved to storage, restored by a new service instance and applied to a page
 * that is already open.
 */
using Bunit;
using ElnoLor.Components.Pages;
using ElnoLor.Services;
using ElnoLor.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace ElnoLor.Tests;

public class LocalizationTests : Support.AppContext
{
    private ILocalizationService Localizer => Services.GetRequiredService<ILocalizationService>();

    /// <summary>
    /// Each row gives the code, the expected Monday, the PageNumber text for 3, and 1234.5 as
    /// currency. English uses pounds and the rest use euros.
    /// </summary>
    [Theory]
    [InlineData("en", "Monday", "Page 3", "£1,234.50")]
    [InlineData("fr", "Lundi", "Page 3", "€1 234,50")]
    [InlineData("de", "Montag", "Seite 3", "€1.234,50")]
    [InlineData("es", "Lunes", "Página 3", "€1.234,50")]
    public async Task Each_language_has_its_text_formatting_and_currency(string code, string monday, string page, string money)
    {
        await Localizer.SetLanguageAsync(code);

        Assert.Equal(monday, Localizer.T("Monday"));
        Assert.Equal(page, Localizer.T("PageNumber", 3));
        // Some cultures group thousands with a narrow or normal no-break space. Both become plain
        // spaces so the expected strings can be typed.
        Assert.Equal(money, Localizer.FormatCurrency(1234.5m).Replace('\u202f', ' ').Replace('\u00a0', ' '));
    }

    [Fact]
    public void Raw_text_keeps_its_placeholders_and_an_unknown_key_is_returned_as_is()
    {
        // Without arguments the template comes back with its placeholders intact.
        Assert.Equal("{0} added with ID {1}.", Localizer.T("StaffAddedWithID"));
        Assert.Equal("Bakery", Localizer.T("Bakery"));
    }

    [Fact]
    public async Task The_choice_is_saved_an_unknown_code_is_ignored_and_open_pages_rerender()
    {
        var page = Render<StaffManager>();

        // Runs on the renderer's dispatcher because a language change rerenders open pages.
        await page.InvokeAsync(() => Localizer.SetLanguageAsync("fr"));
        await Localizer.SetLanguageAsync("xx");

        Assert.Contains("Ajouter du personnel", page.Markup);
        Assert.Equal("fr", Storage.Get<string>("appLanguage"));
        // A new service over the same storage restores the saved code as the fr-FR culture.
        var reloaded = new LocalizationService(Storage);
        await reloaded.LoadSavedLanguageAsync();
        Assert.Equal("fr-FR", reloaded.Culture.Name);
    }
}
