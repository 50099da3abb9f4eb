// Stand-in for the backend server (not the real server): RFC 6238 one-time codes for its accounts.
using System.Security.Cryptography;

/// <summary>RFC 6238 TOTP: HMAC-SHA1, 30-second steps, 6 digits, base32 secret.</summary>
public static class Totp
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static long Step(DateTimeOffset time) => time.ToUnixTimeSeconds() / 30;

    public static string Code(string base32Secret, long step)
    {
        Span<byte> counter = stackalloc byte[8];
        for (int i = 7; i >= 0; i--, step >>= 8) counter[i] = (byte)step;
        var hash = HMACSHA1.HashData(Base32Decode(base32Secret), counter);
        int offset = hash[^1] & 0x0F;
        int value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    /// <summary>Accepts the code of the current step and of one step before or after.</summary>
    public static bool Verify(string base32Secret, string? code, DateTimeOffset now)
    {
        if (code == null || code.Length != 6) return false;
        long step = Step(now);
        for (long s = step - 1; s <= step + 1; s++)
            if (CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(Code(base32Secret, s)), System.Text.Encoding.ASCII.GetBytes(code)))
                return true;
        return false;
    }

    public static byte[] Base32Decode(string text)
    {
        var output = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in text.ToUpperInvariant())
        {
            if (c is '=' or ' ' or '-') continue;
            int v = Base32Alphabet.IndexOf(c);
            if (v < 0) throw new FormatException("Not a base32 secret.");
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                output.Add((byte)(buffer >> bits));
                buffer &= (1 << bits) - 1;
            }
        }
        return output.ToArray();
    }
}
