// Stand-in for BeetleballMenus, the menu, binding and mod hubs of the shared menu-host mod that "Lordania" (F5) and
// "Menu Framework" (Ctrl+M) present: not that mod; written from the mod's calls. No presenter is installed here: the
// host program lists the registered pages, items and bindings and operates them as a menu host would.
using System.Globalization;

namespace BeetleballMenus;

public sealed class MenuDefinition(string id, string title, string description)
{
    readonly List<MenuItem> items = [];

    public string Id { get; } = id;
    public string Title { get; } = title;
    public string Description { get; } = description;
    public IReadOnlyList<MenuItem> Items => items;

    public MenuDefinition Add(MenuItem item)
    {
        items.Add(item);
        return this;
    }
}

public enum MenuItemKind { Label, Heading, Toggle, Choice, Text, Slider, Button }

/// <summary>
/// One menu row. The label is `Caption` (a property cannot share the name of the factory `Label`); `Value` is the
/// getter's current value as text; `Set` and `Press` return null on success or the refusal text.
/// </summary>
public sealed class MenuItem
{
    Func<string> read = () => "";
    Func<string, string?> write = _ => "This item takes no value.";
    Action? press;

    MenuItem(string id, MenuItemKind kind, string caption)
    {
        Id = id;
        Kind = kind;
        Caption = caption;
    }

    public string Id { get; }
    public MenuItemKind Kind { get; }
    public string Caption { get; }
    public string[] Options { get; private set; } = [];
    public float Min { get; private set; }
    public float Max { get; private set; }
    public Func<bool>? Enabled { get; set; }
    public bool IsEnabled => Enabled?.Invoke() ?? true;
    public string Value => read();

    public static MenuItem Label(string id, Func<string> text) => new(id, MenuItemKind.Label, "") { read = text };

    public static MenuItem Heading(string id, string text) => new(id, MenuItemKind.Heading, text);

    public static MenuItem Toggle(string id, string label, Func<bool> get, Action<bool> set) => new(id, MenuItemKind.Toggle, label)
    {
        read = () => get() ? "on" : "off",
        write = value => value switch
        {
            "on" => Run(() => set(true)),
            "off" => Run(() => set(false)),
            _ => "Expected on or off."
        }
    };

    public static MenuItem Choice(string id, string label, string[] options, Func<int> get, Action<int> set) => new(id, MenuItemKind.Choice, label)
    {
        Options = options,
        read = () => options[get()],
        write = value => Array.FindIndex(options, option => option.Equals(value, StringComparison.OrdinalIgnoreCase)) is int index and >= 0
            ? Run(() => set(index))
            : "Expected one of: " + string.Join(", ", options) + "."
    };

    public static MenuItem Text(string id, string label, Func<string> get, Action<string> set, int maxLength) => new(id, MenuItemKind.Text, label)
    {
        read = get,
        write = value => value.Length > maxLength ? $"At most {maxLength} characters." : Run(() => set(value))
    };

    public static MenuItem Slider(string id, string label, Func<float> get, Action<float> set, float min, float max) => new(id, MenuItemKind.Slider, label)
    {
        Min = min,
        Max = max,
        read = () => get().ToString("0.###", CultureInfo.InvariantCulture),
        write = value => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) && float.IsFinite(number)
            ? Run(() => set(Math.Clamp(number, min, max)))
            : "Expected a number."
    };

    public static MenuItem Button(string id, string label, Action action) => new(id, MenuItemKind.Button, label) { press = action };

    public string? Set(string value) => !IsEnabled ? $"{Id} is disabled." : write(value);

    public string? Press() => !IsEnabled ? $"{Id} is disabled." : press == null ? $"{Id} is not a button." : Run(press);

    static string? Run(Action action)
    {
        try
        {
            action();
            return null;
        }
        catch (Exception error)
        {
            return error.Message;
        }
    }
}

/// <summary>Disposing takes the registration back out of its hub.</summary>
public sealed class Registration(Action remove) : IDisposable
{
    public void Dispose() => remove();
}

public static class MenuHub
{
    static readonly List<MenuDefinition> pages = [];

    public static IReadOnlyList<MenuDefinition> Pages => pages;
    public static string? OpenPage { get; private set; }
    public static bool IsOpen => OpenPage != null;
    public static bool HasPresenter => false;

    public static IDisposable Register(MenuDefinition menu)
    {
        pages.Add(menu);
        return new Registration(() => pages.Remove(menu));
    }

    /// <summary>Opens a registered page; false (and nothing opens) for an unknown id.</summary>
    public static bool Open(string id)
    {
        if (pages.All(page => page.Id != id)) return false;
        OpenPage = id;
        return true;
    }

    public static void Close() => OpenPage = null;
}

public sealed class ModBinding(string id, string mod, string label, Func<string> get, Action<string> set)
{
    public string Id { get; } = id;
    public string Mod { get; } = mod;
    public string Label { get; } = label;
    public string Value => get();
    public bool PlainKeyOnly { get; init; }
    public bool ModifierInsensitive { get; init; }
    public Func<bool>? Available { get; init; }
    public string? Context { get; init; }

    /// <summary>Null on success, else the refusal: the binding is unavailable, or the setter threw.</summary>
    public string? Apply(string value)
    {
        if (Available?.Invoke() == false) return $"{Id} is not available now.";
        try
        {
            set(value);
            return null;
        }
        catch (Exception error)
        {
            return error.Message;
        }
    }
}

public static class BindingHub
{
    static readonly List<ModBinding> bindings = [];

    public static IReadOnlyList<ModBinding> Bindings => bindings;

    public static IDisposable Register(ModBinding binding)
    {
        bindings.Add(binding);
        return new Registration(() => bindings.Remove(binding));
    }
}

public sealed class ModDefinition(string id, string name)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string? MenuId { get; init; }
    public string? Description { get; init; }
}

public static class ModHub
{
    static readonly List<ModDefinition> mods = [];

    public static IReadOnlyList<ModDefinition> Mods => mods;

    public static IDisposable Register(ModDefinition mod)
    {
        mods.Add(mod);
        return new Registration(() => mods.Remove(mod));
    }
}
