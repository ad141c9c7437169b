using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace Allalin.Security;

/// <summary>
/// The Recovery Key of a credential vault: 32 random bytes, shown once as 52 letters and digits in
/// groups of four, that open the vault when its master password is lost.
/// </summary>
/// <remarks>
/// The text is base32 (A to Z and 2 to 7). Typing it back ignores case, dashes and spaces.
/// Disposing wipes the key.
/// </remarks>
public sealed class RecoveryKey : IDisposable
{
    /// <summary>The key's length in bytes.</summary>
    public const int KeySizeBytes = 32;

    /// <summary>The key's length in characters, without the dashes.</summary>
    public const int TextLength = 52;

    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    private readonly byte[] _key;
    private bool _disposed;

    private RecoveryKey(byte[] key) => _key = key;

    /// <summary>The key's bytes. Throws once the key has been disposed.</summary>
    internal ReadOnlySpan<byte> Key
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _key;
        }
    }

    /// <summary>A new key from the operating system's random number generator.</summary>
    public static RecoveryKey Create() => new(RandomNumberGenerator.GetBytes(KeySizeBytes));

    /// <summary>A key holding a copy of <paramref name="key"/>.</summary>
    internal static RecoveryKey FromBytes(ReadOnlySpan<byte> key)
    {
        if (key.Length != KeySizeBytes)
        {
            throw new ArgumentException($"A Recovery Key is {KeySizeBytes} bytes, not {key.Length}.", nameof(key));
        }

        return new(key.ToArray());
    }

    /// <summary>Reads a typed or pasted Recovery Key; false when it is not one.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out RecoveryKey? recoveryKey)
    {
        recoveryKey = null;
        if (text is null)
        {
            return false;
        }

        var key = new byte[KeySizeBytes];
        int bits = 0, buffer = 0, written = 0, read = 0;
        foreach (var character in text)
        {
            // Dashes and white space only separate the groups.
            if (character == '-' || char.IsWhiteSpace(character))
            {
                continue;
            }

            var value = Alphabet.IndexOf(char.ToUpperInvariant(character));
            if (value < 0 || ++read > TextLength)
            {
                CryptographicOperations.ZeroMemory(key);
                return false;
            }

            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                if (written < KeySizeBytes)
                {
                    key[written++] = (byte)(buffer >> bits);
                }

                buffer &= (1 << bits) - 1;
            }
        }

        // 52 characters carry 260 bits; the four past the key are always zero in a key Allalin wrote.
        if (read != TextLength || buffer != 0)
        {
            CryptographicOperations.ZeroMemory(key);
            return false;
        }

        recoveryKey = new RecoveryKey(key);
        return true;
    }

    /// <summary>The key as it is shown once: 52 characters in groups of four, separated by dashes.</summary>
    public string ToDisplayString()
    {
        var key = Key;
        var text = new StringBuilder(TextLength + TextLength / 4);
        int bits = 0, buffer = 0, count = 0;
        for (var index = 0; index <= key.Length; index++)
        {
            if (index < key.Length)
            {
                buffer = (buffer << 8) | key[index];
                bits += 8;
            }
            else
            {
                // The last character is padded with zero bits.
                buffer <<= 5 - bits;
                bits = 5;
            }

            while (bits >= 5)
            {
                bits -= 5;
                if (count > 0 && count % 4 == 0)
                {
                    text.Append('-');
                }

                text.Append(Alphabet[(buffer >> bits) & 31]);
                count++;
            }

            buffer &= (1 << bits) - 1;
        }

        return text.ToString();
    }

    /// <summary>Wipes the key. Safe to call more than once.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CryptographicOperations.ZeroMemory(_key);
    }

    /// <summary>Never the key itself.</summary>
    public override string ToString() => "A Recovery Key (hidden).";
}
