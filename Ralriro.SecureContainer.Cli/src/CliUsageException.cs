namespace Ralriro.SecureContainer.Cli;

/// <summary>
/// A missing or malformed argument; Program answers it with the usage line and exit 64.
/// </summary>
public sealed class CliUsageException : Exception
{
    public CliUsageException(string message) : base(message) { }
}
