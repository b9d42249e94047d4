using System.Security.Cryptography;
using System.Text;

namespace SynoVo.Core;

/// <summary>
/// Identyfikator pulpitu widoczny dla użytkownika: dziewięć cyfr, pokazywanych
/// w grupach po trzy (XXX-XXX-XXX). Parsowanie jest tolerancyjne — przyjmuje zapis
/// z prefiksem, kreskami i spacjami — a w pamięci trzymamy same cyfry.
/// </summary>
public static class DeskId
{
    public const string Prefix = "SynoVo";
    public const int Digits = 9;
    private const int GroupSize = 3;

    public static string Generate()
    {
        Span<char> chars = stackalloc char[Digits];
        Span<byte> one = stackalloc byte[1];
        var count = 0;
        while (count < chars.Length)
        {
            // Bytes are drawn one at a time and rejected by sampling, so every digit is equally
            // likely.
            RandomNumberGenerator.Fill(one);
            // 250 = największa wielokrotność 10 niewiększa niż bajt (250..255 odrzucone).
            if (one[0] >= 250)
            {
                continue;
            }
            chars[count++] = (char)('0' + (one[0] % 10));
        }

        return new string(chars);
    }

    /// <summary>
    /// Null, a wrong length or any non-ASCII digit all fail.
    /// </summary>
    public static bool IsValid(string digits) =>
        digits is { Length: Digits } && digits.All(char.IsAsciiDigit);

    public static string Format(string digits)
    {
        if (!IsValid(digits))
        {
            throw new ArgumentException($"Identyfikator ma {Digits} cyfr.", nameof(digits));
        }
        return Group(digits);
    }

    /// <summary>
    /// No validation is done here, so it also puts dashes into partial input; for example "1234"
    /// becomes "123-4".
    /// </summary>
    public static string Group(string digits)
    {
        var builder = new StringBuilder(digits.Length + (digits.Length / GroupSize));
        for (var index = 0; index < digits.Length; index++)
        {
            if (index > 0 && index % GroupSize == 0)
            {
                builder.Append('-');
            }
            builder.Append(digits[index]);
        }
        return builder.ToString();
    }

    /// <summary>Same cyfry z dowolnego wejścia (po zdjęciu prefiksu), najwyżej [max].</summary>
    public static string DigitsOf(string input, int max = Digits)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return "";
        }
        var raw = Strip(input);
        // Extra digits are dropped rather than rejected, unlike TryParse, so this suits live input
        // that is only partly typed.
        var builder = new StringBuilder(max);
        foreach (var c in raw)
        {
            if (char.IsAsciiDigit(c) && builder.Length < max)
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }

    /// <summary>Dowolny czytelny zapis (z prefiksem, kreskami lub bez) → dziewięć cyfr;
    /// false = to nie identyfikator SynoVo.</summary>
    public static bool TryParse(string input, out string digits)
    {
        digits = "";
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        var raw = Strip(input);
        Span<char> buffer = stackalloc char[Digits];
        var count = 0;
        foreach (var c in raw)
        {
            if (c is ' ' or '-')
            {
                continue;
            }
            // Any other character, or a tenth digit, rejects the whole input; spaces and dashes
            // may appear anywhere.
            if (!char.IsAsciiDigit(c) || count == Digits)
            {
                return false;
            }
            buffer[count++] = c;
        }
        if (count != Digits)
        {
            return false;
        }
        digits = new string(buffer);
        return true;
    }

    /// <summary>Indeks w sformatowanym ciągu tuż za cyfrą numer [digits]; długość
    /// ciągu, gdy cyfr jest mniej.</summary>
    public static int IndexAfterDigits(string formatted, int digits)
    {
        if (digits <= 0)
        {
            return 0;
        }
        var seen = 0;
        for (var index = 0; index < formatted.Length; index++)
        {
            // Only digits are counted, so the dashes inserted by Group are skipped over.
            if (char.IsAsciiDigit(formatted[index]) && ++seen == digits)
            {
                return index + 1;
            }
        }
        return formatted.Length;
    }

    private static string Strip(string input)
    {
        var trimmed = input.Trim();
        // The prefix is matched case-insensitively, and any whitespace and dashes after it are
        // removed.
        return trimmed.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            ? trimmed[Prefix.Length..].TrimStart().TrimStart('-')
            : trimmed;
    }
}
