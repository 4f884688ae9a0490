namespace Ralriro.SecureContainer.Crypto.Password;

public static class PasswordEntropyService
{
    /// <summary>
    /// Estimates entropy as length * log2(pool size), where the pool is built from the character
    /// classes present.
    /// </summary>
    public static double CalculateEntropy(string password)
    {
        if (string.IsNullOrEmpty(password))
            return 0;

        int charsetSize = 0;

        if (password.Any(char.IsLower))
            charsetSize += 26;

        if (password.Any(char.IsUpper))
            charsetSize += 26;

        if (password.Any(char.IsDigit))
            charsetSize += 10;

        // Any character outside those classes, including spaces, symbols and letters without
        // case such as CJK, adds a flat 32.
        if (password.Any(c => !char.IsLower(c) && !char.IsUpper(c) && !char.IsDigit(c)))
            charsetSize += 32;

        // log2(pool^length) taken as length * log2(pool), which stays finite for long passwords;
        // "aA1!" gives 4 * log2(94) ≈ 26.2.
        return password.Length * Math.Log2(charsetSize);
    }

    public static string GetStrength(double entropy) =>
        entropy switch
        {
            < 40 => "Weak",
            < 60 => "Moderate",
            < 80 => "Strong",
            _ => "Very Strong"
        };

    /// <summary>
    /// Entropy bits are capped at 100, so any password over 100 bits scores the same.
    /// </summary>
    public static int GetScore(double entropy) =>
        (int)Math.Min(100, entropy);
}
