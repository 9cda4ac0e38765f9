namespace LanmeTo.Revit;

/// <summary>
/// IFC 22-character "compressed" GUID: the 128-bit GUID re-encoded as
/// 22 symbols of a 64-symbol alphabet (2 + 5 × 4 = 22). The non-obvious part is
/// that the first three fields of the GUID's in-memory layout (4, 2 and 2 bytes)
/// are stored little-endian and are written high byte first; the rest follow in order.
/// </summary>
internal static class IfcGuid
{
    public const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
    public const int Length = 22;

    public static string Compress(Guid guid)
    {
        var b = guid.ToByteArray();
        // ToByteArray stores the first three fields little-endian; reversing each restores the
        // order the GUID is written in as text.
        var reordered = new byte[] { b[3], b[2], b[1], b[0], b[5], b[4], b[7], b[6], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15] };
        var chars = new char[Length];
        // The first byte gets two symbols (12 bits for 8), so the first symbol is only 0-3, which
        // IsValid checks.
        Encode(reordered[0], 2, chars, 0);
        for (int n = 0; n < 5; n++)
            Encode((uint)reordered[1 + 3 * n] << 16 | (uint)reordered[2 + 3 * n] << 8 | reordered[3 + 3 * n], 4, chars, 2 + 4 * n);
        return new string(chars);
    }

    private static void Encode(uint value, int count, char[] chars, int offset)
    {
        for (int i = count - 1; i >= 0; i--)
        {
            chars[offset + i] = Alphabet[(int)(value % 64)];
            value /= 64;
        }
    }

    public static bool IsValid(string? s)
    {
        if (s is null || s.Length != Length) return false;
        if (s[0] < '0' || s[0] > '3') return false;
        foreach (char c in s)
            if (Alphabet.IndexOf(c) < 0) return false;
        return true;
    }
}
