namespace P11UtilsLibrary.BaseEncoding;

/// <summary>
/// Base58 with the Bitcoin alphabet; the codec work is done by the SimpleBase package.
/// </summary>
public static class Base58
{
    public static string Encode(byte[] data)
    {
        return SimpleBase.Base58.Bitcoin.Encode(data);
    }

    /// <summary>
    /// Returns an empty array when the text is not valid Base58, so callers test the length.
    /// </summary>
    public static byte[] Decode(string text)
    {
        try
        {
            return SimpleBase.Base58.Bitcoin.Decode(text ?? "");
        }
        catch (ArgumentException)
        {
            return Array.Empty<byte>();
        }
    }

    public static string ToBase58(byte[] data)
    {
        return Encode(data);
    }
}
