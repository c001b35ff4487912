using ElnoLor.Services;
using Microsoft.AspNetCore.Components;

namespace ElnoLor.Components;

/// <summary>
/// A component with the localizer injected, re-rendered whenever the language changes.
/// </summary>
public abstract class LocalizedComponentBase : ComponentBase, IDisposable
{
    [Inject] protected ILocalizationService Localizer { get; set; } = null!;

    protected override void OnInitialized() => Localizer.LanguageChanged += OnLanguageChanged;

    private void OnLanguageChanged() => _ = InvokeAsync(StateHasChanged);

    public virtual void Dispose() => Localizer.LanguageChanged -= OnLanguageChanged;
}
