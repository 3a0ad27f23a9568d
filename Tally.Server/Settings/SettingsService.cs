/*
 * Resolves runtime settings from an in-memory cache of the overrides table, falling back to the
 * Defaults configuration section. Writes take a one-slot semaphore, change the database in a fresh
 * scope, then clear the cache so the next read reloads it. Secret values are stored encrypted with
 * a data protector and never come from configuration.
 */
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Tally.Data;
using Tally.Domain.Settings;

namespace Tally.Server.Settings;

/// <summary>
/// Reads and writes runtime settings through the database. Resolution order: stored
/// override, then the configured default.
/// </summary>
public class SettingsService : ISettings
{
    private readonly IServiceScopeFactory _scopeFactory;

    private readonly IConfiguration _configuration;

    private readonly ILogger<SettingsService> _logger;

    private readonly IDataProtector _protector;

    // Serialises writes and invalidates the override cache; reads are lock-free against the
    // cached dictionary.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// Volatile so readers on other threads see a write's cleared cache; null means reload on next
    /// access.
    /// </summary>
    private volatile IReadOnlyDictionary<string, Setting>? _overrides;

    public SettingsService(
        IServiceScopeFactory scopeFactory, IConfiguration configuration,
        IDataProtectionProvider dataProtectionProvider, ILogger<SettingsService> logger)
    {
        _scopeFactory = scopeFactory;
        _configuration = configuration;
        _logger = logger;
        // Values protected under this purpose string can only be unprotected by a protector
        // created with the same purpose.
        _protector = dataProtectionProvider.CreateProtector("Tally.Settings.Secrets");
    }

    /// <summary>
    /// While a write holds the lock after clearing the cache, a reader blocks in LoadOverrides
    /// until it is released.
    /// </summary>
    private IReadOnlyDictionary<string, Setting> Overrides
        => _overrides ?? LoadOverrides();

    /// <summary>
    /// Throws for an unknown key or when T differs from the definition's CLR type.
    /// </summary>
    public T Get<T>(string key)
    {
        SettingDefinition definition = Require(key);
        if (typeof(T) != definition.ClrType)
            throw new InvalidOperationException(
                $"Setting '{key}' is a {definition.ClrType.Name}, not a {typeof(T).Name}.");

        // Non-secret values come back in the definition's CLR type and secrets as plain strings,
        // so this cast holds once the type check above passes; an unset secret or missing default
        // yields the type's default here, null for strings.
        return Resolve(definition).Value is T value ? value : default!;
    }

    /// <summary>
    /// A whitespace-only string or an empty list counts as not set.
    /// </summary>
    public bool IsSet(string key)
        => HasValue(Resolve(Require(key)).Value);

    public IReadOnlyList<SettingState> Describe()
        => SettingKeys.All.Select(definition =>
            {
                (object? value, bool overridden) = Resolve(definition);
                // Read separately only for the audit fields; Resolve has already produced the
                // value.
                Overrides.TryGetValue(definition.Key, out Setting? stored);

                return new SettingState(
                    definition, value, GetDefault(definition),
                    overridden, HasValue(value), stored?.UpdatedAt, stored?.UpdatedBy);
            })
            .ToList();

    public async Task SetAsync(
        IReadOnlyDictionary<string, JsonElement> values, string updatedBy,
        CancellationToken cancellationToken)
    {
        // Require runs before the lock is taken, so a batch containing one unknown key throws and
        // writes nothing.
        List<(SettingDefinition Definition, object Value)> parsed = values
            .Select(pair => (Definition: Require(pair.Key), Value: Require(pair.Key).Parse(pair.Value)))
            .ToList();

        await _writeLock.WaitAsync(cancellationToken);

        List<string> keys;

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            TallyDbContext db = scope.ServiceProvider.GetRequiredService<TallyDbContext>();

            keys = parsed.Select(item => item.Definition.Key).ToList();
            // Existing rows are updated in place; keys without a row get a new one.
            Dictionary<string, Setting> existing = await db.Settings
                .Where(setting => keys.Contains(setting.Key))
                .ToDictionaryAsync(setting => setting.Key, cancellationToken);

            // One timestamp for the whole batch, so every row saved together shows the same
            // UpdatedAt.
            DateTime timestamp = DateTime.UtcNow;

            foreach ((SettingDefinition definition, object value) in parsed)
            {
                if (!existing.TryGetValue(definition.Key, out Setting? setting))
                {
                    setting = new Setting { Key = definition.Key };
                    db.Settings.Add(setting);
                }

                // Non-secret values are serialised as JSON under the definition's CLR type, the
                // same type Resolve deserialises with.
                setting.Value = definition.IsSecret
                    ? _protector.Protect((string)value)
                    : JsonSerializer.Serialize(value, definition.ClrType);
                setting.IsSecret = definition.IsSecret;
                setting.UpdatedBy = updatedBy;
                setting.UpdatedAt = timestamp;
            }

            await db.SaveChangesAsync(cancellationToken);
            _logger.LogInformation(
                "Settings updated by {UpdatedBy}: {Keys}.", updatedBy, string.Join(", ", keys));
        }
        finally
        {
            // Cleared even when saving fails, so the next read reloads from the database rather
            // than trusting the cache.
            _overrides = null;
            _writeLock.Release();
        }
    }

    public async Task ResetAsync(string key, string updatedBy, CancellationToken cancellationToken)
    {
        SettingDefinition definition = Require(key);

        await _writeLock.WaitAsync(cancellationToken);

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            TallyDbContext db = scope.ServiceProvider.GetRequiredService<TallyDbContext>();

            // A direct delete without tracking; removed is 0 when no override existed, so
            // resetting an unset key logs nothing.
            int removed = await db.Settings
                .Where(setting => setting.Key == definition.Key)
                .ExecuteDeleteAsync(cancellationToken);

            if (removed > 0)
                _logger.LogInformation(
                    "Setting {Key} reset to default by {UpdatedBy}.", definition.Key, updatedBy);
        }
        finally
        {
            _overrides = null;
            _writeLock.Release();
        }
    }

    private static SettingDefinition Require(string key)
        => SettingKeys.Find(key) ?? throw new SettingValidationException(key, "unknown setting");

    /// <summary>
    /// Overridden stays true when a secret cannot be decrypted, so Describe reports it as
    /// overridden but not set.
    /// </summary>
    private (object? Value, bool Overridden) Resolve(SettingDefinition definition)
    {
        if (Overrides.TryGetValue(definition.Key, out Setting? stored))
        {
            if (!definition.IsSecret)
                return (JsonSerializer.Deserialize(stored.Value, definition.ClrType), true);

            try
            {
                return (_protector.Unprotect(stored.Value), true);
            }
            catch (System.Security.Cryptography.CryptographicException exception)
            {
                // A secret protected with another key (restored database, rotated key
                // ring) cannot be read - treat it as not set rather than failing every
                // resolution.
                _logger.LogWarning(exception,
                    "Secret setting {Key} cannot be decrypted and is treated as not set.", definition.Key);
                return (null, true);
            }
        }

        return (GetDefault(definition), false);
    }

    private object? GetDefault(SettingDefinition definition)
    {
        // Secrets have no configured default, so without an override they resolve to null and
        // count as not set.
        if (definition.IsSecret)
            return null;

        // Reads configuration path Defaults:{key}.
        IConfigurationSection defaults = _configuration.GetSection("Defaults").GetSection(definition.Key);

        // A missing string list becomes an empty array; other types yield whatever binding returns
        // for an absent section.
        return definition.Type == SettingType.StringList
            ? defaults.Get<string[]>() ?? []
            : defaults.Get(definition.ClrType);
    }

    /// <summary>
    /// For example "  " and an empty array give false, while 0 or false give true, as any other
    /// non-null value does.
    /// </summary>
    private static bool HasValue(object? value)
        => value switch
        {
            null => false,
            string text => !string.IsNullOrWhiteSpace(text),
            string[] list => list.Length > 0,
            _ => true,
        };

    /// <summary>
    /// Blocking Wait because this runs from the Overrides property getter, which cannot await.
    /// </summary>
    private IReadOnlyDictionary<string, Setting> LoadOverrides()
    {
        // Loaded and cached under the write lock, so a write cannot save and clear the cache
        // between this load and its caching.
        _writeLock.Wait();

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            TallyDbContext db = scope.ServiceProvider.GetRequiredService<TallyDbContext>();

            // AsNoTracking because the context is disposed with the scope; the assignment both
            // caches and returns the dictionary, keyed ordinally.
            return _overrides = db.Settings
                .AsNoTracking()
                .ToDictionary(setting => setting.Key, StringComparer.Ordinal);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
