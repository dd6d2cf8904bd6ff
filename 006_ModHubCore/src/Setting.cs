using MelonLoader;

namespace ModHub.Core;

/// <summary>
/// Concrete typed setting. Wraps a MelonPreferences entry and exposes it through the shared phone settings contract.
/// </summary>
/// <typeparam name="T">CLR type of the setting value (bool, int, float, string, etc.).</typeparam>
public sealed class Setting<T> : ISetting
{
    private readonly MelonPreferences_Category _cat;

    private MelonPreferences_Entry<T>? _entry;

    public string Id { get; }
    public string Key { get; }
    public string DisplayName { get; }
    public string Description { get; }

    public System.Type ValueType => typeof(T);

    // Numeric constraints as objects
    public object? Min { get; }
    /// <summary>
    /// Null means no limit. Otherwise it holds a boxed T.
    /// </summary>
    public object? Max { get; }

    // Default value accessor for builder
    internal T DefaultValue { get; }

    // Internal constructor - created only by SettingsBuilder
    internal Setting(
        MelonPreferences_Category cat,
        string key,
        string id,
        T defaultValue,
        string displayName,
        string description,
        object? min,
        object? max)
    {
        _cat = cat;
        Key = key;
        Id = id;
        DefaultValue = defaultValue;
        DisplayName = displayName;
        Description = description;
        Min = min;
        Max = max;
    }

    /// <summary>
    /// Binds this setting to its MelonPreferences entry. Creates the entry if it doesn't exist.
    /// </summary>
    internal void Bind()
    {
        // Idempotent because both BindAll and the Value accessors may call it.
        if (_entry != null) return; // already bound

        // Key is the full builder key, so it must be unique within the shared category.
        _entry = _cat.CreateEntry(
            Key,
            DefaultValue,
            display_name: DisplayName,
            description: Description
        );
    }

    /// <summary>
    /// Gets or sets the typed value directly. Binds automatically if not already bound.
    /// </summary>
    public T Value
    {
        get
        {
            // Lazy bind means reading before BindAll still works and yields the saved or default
            // value.
            if (_entry == null) Bind();
            return _entry!.Value;
        }
        set
        {
            if (_entry == null) Bind();
            _entry!.Value = value;
        }
    }

    // ISetting boxed wrapper
    /// <summary>
    /// Gets or sets the value as an object (required by ISetting interface).
    /// Automatically converts between object and typed T.
    /// </summary>
    public object? BoxedValue
    {
        get => Value;
        set
        {
            // Fast path when the boxed value already has type T. Anything else goes through
            // Convert.ChangeType: the string "3" becomes 3 for an int setting, and 2.5 becomes 2
            // through Convert's round-half-to-even. Unconvertible input throws, and the stored
            // value is left unchanged.
            if (value is T typed)
            {
                Value = typed;
                return;
            }
            T converted = (T)Convert.ChangeType(value!, typeof(T));
            Value = converted;
        }
    }
}
