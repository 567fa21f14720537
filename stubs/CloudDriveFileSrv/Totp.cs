// Part of the stand-in for the cloud-drive server (see Program.cs): the time-based one-time codes
// of two-factor sign-in.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace CloudDriveFileSrv;

/// <summary>Time-based one-time codes (RFC 6238): HMAC-SHA1, 30-second steps, 6 digits, one step of drift either way.</summary>
public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>A new 160-bit secret in base32 (RFC 4648, no padding).</summary>
    public static string NewSecret()
    {
        var bytes = RandomNumberGenerator.GetBytes(20);
        var text = new StringBuilder();
        for (var bit = 0; bit < bytes.Length * 8; bit += 5)
        {
            var value = 0;
            for (var i = 0; i < 5; i++)
            {
                var b = bit + i;
                value = (value << 1) | (b < bytes.Length * 8 ? (bytes[b / 8] >> (7 - b % 8)) & 1 : 0);
            }
            text.Append(Alphabet[value]);
        }
        return text.ToString();
    }

    private static byte[] Decode(string secret)
    {
        var bits = new List<bool>();
        foreach (var ch in secret.TrimEnd('=').ToUpperInvariant())
        {
            var value = Alphabet.IndexOf(ch);
            if (value < 0) continue;
            for (var i = 4; i >= 0; i--) bits.Add(((value >> i) & 1) == 1);
        }
        var bytes = new byte[bits.Count / 8];
        for (var i = 0; i < bytes.Length * 8; i++)
            if (bits[i]) bytes[i / 8] |= (byte)(0x80 >> (i % 8));
        return bytes;
    }

    public static string Code(string secret, long step)
    {
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var hash = HMACSHA1.HashData(Decode(secret), counter);
        var offset = hash[^1] & 0x0f;
        var number = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7fffffff) % 1_000_000;
        return number.ToString("D6");
    }

    /// <summary>True when the code matches the current step or the one before or after it.</summary>
    public static bool Check(string secret, string? code)
    {
        code = code?.Replace(" ", "") ?? "";
        if (code.Length != 6 || !code.All(char.IsAsciiDigit)) return false;
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        var ok = false;
        for (var drift = -1; drift <= 1; drift++)
            ok |= CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Code(secret, step + drift)), Encoding.ASCII.GetBytes(code));
        return ok;
    }
}
