namespace Ralriro.SecureContainer.Cli;

/// <summary>
/// The options after the verb: <c>--name value</c>, <c>--name=value</c> and bare flags. A word
/// after <c>--name</c> is its value unless it starts with <c>--</c>; other words are ignored.
/// </summary>
public sealed class CliArgs
{
    private readonly Dictionary<string, string?> _options = new(StringComparer.Ordinal);

    public CliArgs(IReadOnlyList<string> args)
    {
        for (int i = 0; i < args.Count; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal))
                continue;
            string name = args[i][2..];
            int eq = name.IndexOf('=');
            if (eq >= 0)
                _options[name[..eq]] = name[(eq + 1)..];
            else if (i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                _options[name] = args[++i];
            else
                _options[name] = null;
        }
    }

    public string Required(string name) =>
        Optional(name) ?? throw new CliUsageException($"--{name} is required.");

    public string? Optional(string name) => _options.GetValueOrDefault(name);

    public int OptionalInt(string name, int defaultValue)
    {
        string? raw = Optional(name);
        if (raw is null)
            return defaultValue;
        return int.TryParse(raw, out int value) ? value : throw new CliUsageException($"--{name} must be a whole number, got '{raw}'.");
    }

    public bool Flag(string name) => _options.ContainsKey(name);
}
