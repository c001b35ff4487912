/*
 * Implements the local-storage service over a dictionary of JSON strings. Tests seed and read
 * values synchronously through Set, Get and Items. The app's async members complete at once on the
 * same dictionary.
 */
using System.Text.Json;
using Blazored.LocalStorage;

namespace ElnoLor.Tests.Support;

/// <summary>
/// The browser's local storage for the tests: values are kept as JSON with the default options,
/// as Blazored.LocalStorage keeps them.
/// </summary>
public sealed class InMemoryLocalStorage : ILocalStorageService
{
    public Dictionary<string, string> Items { get; } = new();

    /// <summary>
    /// Handlers are accepted and then dropped, so no change notifications are ever raised.
    /// </summary>
    public event EventHandler<ChangingEventArgs>? Changing { add { } remove { } }
    public event EventHandler<ChangedEventArgs>? Changed { add { } remove { } }

    public void Set<T>(string key, T value) => Items[key] = JsonSerializer.Serialize(value);

    /// <summary>
    /// A missing key gives default, which is null for reference types; stored text that is not
    /// valid JSON makes Deserialize throw.
    /// </summary>
    public T? Get<T>(string key) => Items.TryGetValue(key, out var json) ? JsonSerializer.Deserialize<T>(json) : default;

    public ValueTask ClearAsync(CancellationToken cancellationToken = default) { Items.Clear(); return default; }
    public ValueTask<bool> ContainKeyAsync(string key, CancellationToken cancellationToken = default) => new(Items.ContainsKey(key));
    public ValueTask<string?> GetItemAsStringAsync(string key, CancellationToken cancellationToken = default) => new(Items.GetValueOrDefault(key));
    public ValueTask<T?> GetItemAsync<T>(string key, CancellationToken cancellationToken = default) => new(Get<T>(key));
    /// <summary>
    /// Indexes the dictionary's key order; an index out of range gives null.
    /// </summary>
    public ValueTask<string?> KeyAsync(int index, CancellationToken cancellationToken = default) => new(Items.Keys.ElementAtOrDefault(index));
    public ValueTask<IEnumerable<string>> KeysAsync(CancellationToken cancellationToken = default) => new(Items.Keys.ToList());
    public ValueTask<int> LengthAsync(CancellationToken cancellationToken = default) => new(Items.Count);
    public ValueTask RemoveItemAsync(string key, CancellationToken cancellationToken = default) { Items.Remove(key); return default; }
    public ValueTask RemoveItemsAsync(IEnumerable<string> keys, CancellationToken cancellationToken = default) { foreach (var key in keys) Items.Remove(key); return default; }
    /// <summary>
    /// Stores the text as given, without serializing it, so a later Get reads it as JSON.
    /// </summary>
    public ValueTask SetItemAsStringAsync(string key, string data, CancellationToken cancellationToken = default) { Items[key] = data; return default; }
    public ValueTask SetItemAsync<T>(string key, T data, CancellationToken cancellationToken = default) { Set(key, data); return default; }
}
