namespace EvmeVan.Data.Utilities;

/// <summary>
/// Generates time-ordered GUID strings
/// Provides better database indexing performance and natural time-based sorting
/// </summary>
public static class GuidGenerator
{
    /// <summary>
    /// Generates a new time-ordered GUID string
    /// The first 64 bits hold the Unix timestamp in milliseconds (big-endian)
    /// The remaining bits are random for uniqueness
    /// </summary>
    public static string GenerateGuid7()
    {
        // Layout: 8 bytes of big-endian milliseconds then 8 random bytes, so string order matches
        // creation order to the millisecond; IDs made in the same millisecond sort randomly.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        
        // Combine timestamp (64 bits) + random (64 bits) = 128 bits total
        var guidBytes = new byte[16];
        
        // Time-based prefix (long = 8 bytes)
        var timestampBytes = BitConverter.GetBytes(timestamp);
        // Reversing on little-endian hosts puts the most significant byte first, so hex text sorts
        // by time.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(timestampBytes);
        }
        Array.Copy(timestampBytes, 0, guidBytes, 0, 8);
        
        // Random suffix (64 bits / 8 bytes)
        Array.Copy(System.Guid.NewGuid().ToByteArray(), 0, guidBytes, 8, 8);
        
        // Format as GUID string
        var hex = Convert.ToHexString(guidBytes).ToLowerInvariant();
        // Grouping is 8-4-4-4-12 hex digits, e.g. "0000018f2a3b4c5d-..." splits as
        // "0000018f-2a3b-4c5d-...".
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>
    /// Gets the timestamp from a time-ordered GUID string
    /// </summary>
    public static DateTimeOffset? GetTimestampFromGuid7(string guid7)
    {
        // Any malformed input, including null or non-hex text, yields null rather than an
        // exception.
        try
        {
            var hex = guid7.Replace("-", "");
            if (hex.Length != 32) return null;
            
            var timestampBytes = Convert.FromHexString(hex[..16]);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(timestampBytes);
            }
            
            var timestamp = BitConverter.ToInt64(timestampBytes, 0);
            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
        }
        catch
        {
            return null;
        }
    }
}
