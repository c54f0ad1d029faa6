/*
 * Turns a set of mod ids into a short text code and back. Encode reduces each id to a 4-byte MD5
 * prefix, removes duplicates and sorts them, then deflates the bytes into unpadded URL-safe Base64
 * after a fixed prefix. Decode reverses these steps and maps digests back by hashing the caller's
 * known ids, so the code carries no names and only mods known on both sides survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Calvomex.ModManager.Services;

/// <summary>Portable preset codes: one compressed line with a truncated digest per mod.</summary>
public static class ShareCodeService
{
    /// <summary>
    /// Evaluates to "ASL-WOWS1-"; Decode compares it ignoring case.
    /// </summary>
    private static string Prefix => "ASL-" + "WoWs".ToUpperInvariant() + "1-";
    private const int DigestBytes = 4;

    /// <summary>
    /// Takes the first four bytes of the MD5 of the id's UTF-8 bytes, big-endian. Null is hashed as
    /// empty.
    /// </summary>
    internal static uint DigestOf(string modId)
    {
        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(modId ?? string.Empty));
        return ((uint)hash[0] << 24) | ((uint)hash[1] << 16) | ((uint)hash[2] << 8) | hash[3];
    }

    public static string? Encode(IEnumerable<string> modIds)
    {
        var ids = (modIds ?? Enumerable.Empty<string>()).Where(id => !string.IsNullOrEmpty(id)).ToList();
        if (ids.Count == 0) return null;
        // Ids that share a digest are sent once. Sorting makes the code depend only on the set of
        // ids, not their order.
        var digests = ids.Select(DigestOf).Distinct().OrderBy(value => value).ToList();
        // Four big-endian bytes per digest; three distinct ids give a 12-byte payload.
        var payload = new byte[digests.Count * DigestBytes];
        for (var i = 0; i < digests.Count; i++)
        {
            var value = digests[i];
            payload[i * DigestBytes] = (byte)(value >> 24);
            payload[i * DigestBytes + 1] = (byte)(value >> 16);
            payload[i * DigestBytes + 2] = (byte)(value >> 8);
            payload[i * DigestBytes + 3] = (byte)value;
        }
        return Prefix + Pack(payload);
    }

    /// <summary>Returns the ids of the mods from the code still present in <paramref name="knownIds"/>; null when the code is not ours.</summary>
    public static List<string>? Decode(string? code, IEnumerable<string>? knownIds = null)
    {
        try
        {
            // Bad Base64 or deflate data is caught below, logged and turned into null, as for a
            // foreign prefix.
            code = (code ?? string.Empty).Trim();
            if (!code.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
            return DecodeDigests(code.Substring(Prefix.Length), knownIds);
        }
        catch (Exception ex)
        {
            Logger.Info("Share code rejected: " + ex.Message);
            return null;
        }
    }

    private static List<string>? DecodeDigests(string body, IEnumerable<string>? knownIds)
    {
        var payload = Inflate(Unpack(body));
        // Rejects empty or partial payloads.
        if (payload.Length == 0 || payload.Length % DigestBytes != 0) return null;

        // On a digest collision the first known id keeps the slot. No warning is logged when the
        // two ids differ only in letter case.
        var lookup = new Dictionary<uint, string>();
        foreach (var id in (knownIds ?? Enumerable.Empty<string>()).Where(id => !string.IsNullOrEmpty(id)))
        {
            var digest = DigestOf(id);
            if (lookup.TryGetValue(digest, out var existing))
            {
                if (!string.Equals(existing, id, StringComparison.OrdinalIgnoreCase))
                    Logger.Warn("Share code digest collision: " + existing + " and " + id);
            }
            else lookup[digest] = id;
        }

        var ids = new List<string>();
        var unknown = 0;
        for (var offset = 0; offset < payload.Length; offset += DigestBytes)
        {
            uint value = ((uint)payload[offset] << 24) | ((uint)payload[offset + 1] << 16) | ((uint)payload[offset + 2] << 8) | payload[offset + 3];
            if (lookup.TryGetValue(value, out var id)) ids.Add(id);
            else unknown++;
        }
        if (unknown > 0) Logger.Info("Share code: " + unknown + " entry(s) not in this catalog - skipped");
        // Ids come back in digest order, not the encoder's order. Null also means none of the ids
        // are known here.
        return ids.Count > 0 ? ids : null;
    }

    private static string Pack(byte[] payload)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output readable after the deflate stream is disposed, which flushes its
        // final block.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(payload, 0, payload.Length);
        return Convert.ToBase64String(output.ToArray()).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    private static byte[] Unpack(string body)
    {
        var base64 = body.Replace('-', '+').Replace('_', '/');
        // Restores the padding Pack trimmed: a 7-character body (from 5 bytes) gets "=", a
        // 6-character one "==". A length of 1 mod 4 makes FromBase64String throw, which Decode
        // catches.
        switch (base64.Length % 4)
        {
            case 2: base64 += "=="; break;
            case 3: base64 += "="; break;
        }
        return Convert.FromBase64String(base64);
    }

    private static byte[] Inflate(byte[] compressed)
    {
        using var input = new MemoryStream(compressed);
        using var deflate = new DeflateStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        deflate.CopyTo(output);
        return output.ToArray();
    }
}
