/*
 * Translates UI text and formats money for one of four fixed languages. Each language's strings
 * come from an embedded JSON resource, all loaded once when the class is first used. The chosen
 * code is kept in local storage, and LanguageChanged fires after a successful switch so views can
 * re-render.
 */
using System.Globalization;
using System.Text.Json;
using Blazored.LocalStorage;

namespace ElnoLor.Services;

public readonly record struct LanguageOption(string Code, string Name);

public interface ILocalizationService
{
    event Action? LanguageChanged;

    string CurrentLanguage { get; }
    CultureInfo Culture { get; }
    IReadOnlyList<LanguageOption> AvailableLanguages { get; }
    string CurrencySymbol { get; }

    /// <summary>The raw text of a key, placeholders intact; unknown keys fall back to English, then to the key.</summary>
    string T(string key);
    string T(string key, params object[] args);
    string FormatCurrency(decimal amount);
    Task SetLanguageAsync(string code);
    Task LoadSavedLanguageAsync();
}

/// <summary>
/// Strings come from one embedded JSON file per language; the chosen language is kept in local storage.
/// </summary>
public class LocalizationService(ILocalStorageService localStorage) : ILocalizationService
{
    private const string LanguageStorageKey = "appLanguage";

    private static readonly LanguageOption[] Languages =
    {
        new("en", "English"),
        new("fr", "Français"),
        new("de", "Deutsch"),
        new("es", "Español")
    };

    /// <summary>
    /// Every code in Languages needs an entry here, or Culture throws for that language.
    /// </summary>
    private static readonly Dictionary<string, string> CultureNames = new()
    {
        ["en"] = "en-GB",
        ["fr"] = "fr-FR",
        ["de"] = "de-DE",
        ["es"] = "es-ES"
    };

    /// <summary>
    /// This field must be declared after Languages, because static initializers run in text order.
    /// A missing resource makes the first use of the class fail with a type-initialization error.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Strings =
        Languages.ToDictionary(language => language.Code, language => LoadStrings(language.Code));

    public event Action? LanguageChanged;

    public string CurrentLanguage { get; private set; } = "en";

    public CultureInfo Culture => CultureInfo.GetCultureInfo(CultureNames[CurrentLanguage]);

    public IReadOnlyList<LanguageOption> AvailableLanguages => Languages;

    /// <summary>
    /// Only English uses pounds; every other language shows euros.
    /// </summary>
    public string CurrencySymbol => CurrentLanguage == "en" ? "£" : "€";

    public string T(string key) =>
        Strings[CurrentLanguage].GetValueOrDefault(key) ?? Strings["en"].GetValueOrDefault(key) ?? key;

    /// <summary>
    /// The culture drives number and date formatting inside placeholders. An unknown key is used as
    /// the format string itself.
    /// </summary>
    public string T(string key, params object[] args) => string.Format(Culture, T(key), args);

    /// <summary>
    /// The symbol is always prefixed: 1234.5 gives "£1,234.50" in English and "€1.234,50" in
    /// German.
    /// </summary>
    public string FormatCurrency(decimal amount) => CurrencySymbol + amount.ToString("N2", Culture);

    public async Task SetLanguageAsync(string code)
    {
        // An invalid code changes nothing, stores nothing and raises no event.
        if (!Select(code))
            return;
        await localStorage.SetItemAsync(LanguageStorageKey, CurrentLanguage);
        LanguageChanged?.Invoke();
    }

    public async Task LoadSavedLanguageAsync()
    {
        // The event fires without writing back, since the value came from storage.
        if (Select(await localStorage.GetItemAsync<string>(LanguageStorageKey)))
            LanguageChanged?.Invoke();
    }

    private bool Select(string? code)
    {
        // Codes match case-insensitively, so "FR" selects "fr". Null, empty or unknown codes leave
        // the current language alone.
        var language = code?.ToLowerInvariant();
        if (language is null || !Strings.ContainsKey(language))
            return false;
        CurrentLanguage = language;
        return true;
    }

    private static Dictionary<string, string> LoadStrings(string code)
    {
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream($"ElnoLor.Strings.{code}.json")
            ?? throw new InvalidOperationException($"The strings of '{code}' are not embedded.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
