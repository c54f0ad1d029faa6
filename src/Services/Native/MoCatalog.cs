/*
 * Parses a compiled gettext catalog into key and value byte pairs, swaps in the translations whose
 * source text matches a replacement, and serialises the result as a new catalog. Rewrite drives
 * the path. Read decodes the header and both string tables. A dictionary lookup changes values in
 * place. Write sorts by key, lays out the header, two length/offset tables, a hash table and the
 * text, and then fills them. Strings stay raw byte arrays throughout, and Latin1 converts only at
 * the lookup boundary, so untouched bytes round-trip unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Calvomex.ModManager.Services.Native
{
    // Replace whole translation strings inside a GNU gettext .mo catalog.
    //
    // The catalog is read in either byte order (the magic word tells which), each source string
    // whose text has a replacement gets the new translation, and the catalog is written back out
    // little-endian, with its strings sorted by their raw bytes and a freshly built hash table.
    //
    // Strings are compared as latin-1 decodes of the bytes the file holds, so a source name has to
    // match those bytes exactly; a replacement value is turned back into bytes the same way.
    internal static class MoCatalog
    {
        /// <summary>
        /// Key and Value hold a string's bytes without its terminating zero; every helper that
        /// reads them treats null as empty.
        /// </summary>
        internal struct Entry
        {
            public byte[] Key;
            public byte[] Value;
        }

        /// <summary>
        /// Both constants are the same word. A little-endian file starts with bytes de 12 04 95,
        /// and a big-endian file's bytes 95 04 12 de, read little-endian, give the second constant.
        /// </summary>
        private const uint MagicLittleEndian = 0x950412de;
        private const uint MagicBigEndian = 0xde120495;
        /// <summary>
        /// Seven 32-bit words: magic, revision, count, the two table offsets, the hash size and the
        /// hash offset.
        /// </summary>
        private const int HeaderBytes = 28;

        // Replace every entry whose source string has a replacement.
        // Returns the rewritten file and, through out, how many entries were replaced.
        public static byte[] Rewrite(byte[] raw, IDictionary<string, string> replacements, out int replaced)
        {
            if (raw == null) throw new ArgumentNullException("raw");
            if (replacements == null) throw new ArgumentNullException("replacements");

            List<Entry> entries = Read(raw);
            // Values become bytes once, here. A replacement with a character above U+00FF
            // therefore fails before any entry is replaced, and a null value becomes an empty
            // translation.
            Dictionary<string, byte[]> translated = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in replacements)
                translated[pair.Key] = Latin1(pair.Value ?? string.Empty);

            replaced = 0;
            for (int index = 0; index < entries.Count; index++)
            {
                byte[] value;
                // Every catalog entry with a matching key is replaced and counted, so a key
                // present twice adds two to replaced. Replacement keys absent from the catalog are
                // ignored.
                if (translated.TryGetValue(Latin1(entries[index].Key), out value))
                {
                    // Entry is a struct and the list indexer returns a copy, so the copy is
                    // changed and stored back.
                    Entry entry = entries[index];
                    entry.Value = value;
                    entries[index] = entry;
                    replaced++;
                }
            }
            return Write(entries);
        }

        public static List<Entry> Read(byte[] raw)
        {
            if (raw == null || raw.Length < HeaderBytes)
                throw new InvalidDataException("not a .mo file: shorter than its header");

            uint magic = BitConverter.ToUInt32(raw, 0);
            bool bigEndian;
            if (magic == MagicLittleEndian) bigEndian = false;
            else if (magic == MagicBigEndian) bigEndian = true;
            else throw new InvalidDataException("not a .mo file: magic is 0x" + magic.ToString("x8"));

            // The revision at offset 4 is not checked. A word above int.MaxValue turns negative in
            // the cast; count rejects it here, and Slice rejects it for a table offset at index 0.
            int count = (int)Word(raw, 8, bigEndian);
            int originalTable = (int)Word(raw, 12, bigEndian);
            int translatedTable = (int)Word(raw, 16, bigEndian);
            if (count < 0) throw new InvalidDataException(".mo declares " + count + " entries");

            // Each table slot is 8 bytes, length then offset, so entry n of a table sits at table
            // + n*8.
            List<Entry> entries = new List<Entry>(count);
            for (int index = 0; index < count; index++)
            {
                entries.Add(new Entry
                {
                    Key = Slice(raw, originalTable + index * 8, bigEndian, "key " + index),
                    Value = Slice(raw, translatedTable + index * 8, bigEndian, "value " + index)
                });
            }
            return entries;
        }

        public static byte[] Write(List<Entry> entries)
        {
            if (entries == null) throw new ArgumentNullException("entries");

            List<Entry> sorted = new List<Entry>(entries);
            // Keys are compared as unsigned bytes, the order gettext's binary search over the
            // original table expects. The caller's list keeps its order because only a copy is
            // sorted.
            sorted.Sort((left, right) => CompareBytes(left.Key, right.Key));
            int count = sorted.Count;
            // Example: 10 entries give 10*4/3 = 13, already prime, while 0, 1 or 2 entries get the
            // floor of 3. The table thus always has more slots than entries, so probing ends, and
            // hashSize - 2 is never zero.
            int hashSize = NextPrime(Math.Max(3, count * 4 / 3));
            uint[] hashTable = BuildHashTable(sorted, hashSize);

            // The four tables have a fixed size, so each one's start is known before a byte of text
            // is written, which lets the strings be written in place.
            int originalTable = HeaderBytes;
            int translatedTable = originalTable + count * 8;
            int hashTableAt = translatedTable + count * 8;
            // Example with 2 entries and hashSize 3: the original table starts at 28, the
            // translated table at 44, the hash table at 60 and the text at 72.
            int textAt = hashTableAt + hashSize * 4;

            int textBytes = 0;
            foreach (Entry entry in sorted)
                textBytes += Length(entry.Key) + Length(entry.Value) + 2;
            // The new array is zero-filled, which supplies those terminators and the empty hash
            // slots.
            byte[] output = new byte[textAt + textBytes];

            PutWord(output, 0, MagicLittleEndian);
            // Revision 0. Offset 20 holds the hash size and offset 24 its start.
            PutWord(output, 4, 0);
            PutWord(output, 8, (uint)count);
            PutWord(output, 12, (uint)originalTable);
            PutWord(output, 16, (uint)translatedTable);
            PutWord(output, 20, (uint)hashSize);
            PutWord(output, 24, (uint)hashTableAt);

            // All keys come before all values, each right after the previous terminator, so cursor
            // finishes exactly at output.Length.
            int cursor = textAt;
            for (int index = 0; index < count; index++)
                cursor = Emit(output, sorted[index].Key, originalTable + index * 8, cursor);
            for (int index = 0; index < count; index++)
                cursor = Emit(output, sorted[index].Value, translatedTable + index * 8, cursor);

            for (int slot = 0; slot < hashSize; slot++)
                PutWord(output, hashTableAt + slot * 4, hashTable[slot]);

            return output;
        }

        // Put one string's bytes at the cursor, record its length and where it starts, and return
        // the next cursor, leaving a zero byte after the string.
        private static int Emit(byte[] output, byte[] value, int tableSlot, int cursor)
        {
            byte[] bytes = value ?? new byte[0];
            PutWord(output, tableSlot, (uint)bytes.Length);
            PutWord(output, tableSlot + 4, (uint)cursor);
            Buffer.BlockCopy(bytes, 0, output, cursor, bytes.Length);
            return cursor + bytes.Length + 1;
        }

        // The gettext hash table: one 32-bit slot per bucket, holding the entry index plus one, with
        // zero as empty. Collisions probe onward by a step derived from the hash itself; with a prime
        // hashSize the probe walks every slot before it repeats.
        private static uint[] BuildHashTable(List<Entry> sorted, int hashSize)
        {
            uint[] table = new uint[hashSize];
            for (int index = 0; index < sorted.Count; index++)
            {
                uint hash = HashString(sorted[index].Key);
                int slot = (int)(hash % (uint)hashSize);
                // The step lies between 1 and hashSize - 2, so it is nonzero and smaller than the
                // prime size. Example with hashSize 13 and hash 30: the start slot is 4, the step
                // is 1 + 30 % 11 = 9, and the next slots are 0, 9 and 5.
                int step = 1 + (int)(hash % (uint)(hashSize - 2));

                while (table[slot] != 0)
                    slot = (slot + step) % hashSize;
                // Storing index + 1 keeps zero free to mean empty; readers subtract one to reach
                // the sorted entry.
                table[slot] = (uint)(index + 1);
            }
            return table;
        }

        // hashpjw, the hash gettext uses, over the key up to its first NUL (a plural entry's msgid).
        private static uint HashString(byte[] value)
        {
            uint hash = 0;
            foreach (byte symbol in value ?? new byte[0])
            {
                if (symbol == 0) break;
                // Example: the single byte 0x41 hashes to 0x41. Bits reaching the top nibble are
                // folded into bits 4 to 7 and then cleared, so the hash stays below 0x10000000
                // after each byte.
                hash = (hash << 4) + symbol;
                uint carry = hash & 0xf0000000;
                if (carry != 0)
                {
                    hash ^= carry >> 24;
                    hash ^= carry;
                }
            }
            return hash;
        }

        private static int NextPrime(int start)
        {
            // Trial division is enough because the start is only about four thirds of the entry
            // count.
            int candidate = start;
            while (!IsPrime(candidate)) candidate++;
            return candidate;
        }

        private static bool IsPrime(int value)
        {
            if (value < 2) return false;
            for (int divisor = 2; divisor * divisor <= value; divisor++)
                if (value % divisor == 0) return false;
            return true;
        }

        private static byte[] Slice(byte[] raw, int tableSlot, bool bigEndian, string what)
        {
            // Word checks bounds too, but this check names the entry in its message.
            if (tableSlot < 0 || tableSlot + 8 > raw.Length)
                throw new InvalidDataException(".mo is truncated: no table slot for " + what);
            int length = (int)Word(raw, tableSlot, bigEndian);
            int offset = (int)Word(raw, tableSlot + 4, bigEndian);
            // A length or offset above int.MaxValue turns negative in the cast and is rejected
            // here.
            if (length < 0 || offset < 0 || offset + length > raw.Length)
                throw new InvalidDataException(".mo is truncated: " + what + " runs past the end of the file");
            byte[] value = new byte[length];
            Buffer.BlockCopy(raw, offset, value, 0, length);
            return value;
        }

        private static uint Word(byte[] raw, int offset, bool bigEndian)
        {
            if (offset < 0 || offset + 4 > raw.Length)
                throw new InvalidDataException(".mo is truncated at offset " + offset);
            // BitConverter reads in the machine's order, which is little-endian on the platforms
            // .NET Framework runs on.
            if (!bigEndian) return BitConverter.ToUInt32(raw, offset);
            return ((uint)raw[offset] << 24) | ((uint)raw[offset + 1] << 16) | ((uint)raw[offset + 2] << 8) | raw[offset + 3];
        }

        private static void PutWord(byte[] output, int offset, uint value)
        {
            // Output is always little-endian, whatever order the source used, to match the magic
            // written at offset 0.
            output[offset] = (byte)value;
            output[offset + 1] = (byte)(value >> 8);
            output[offset + 2] = (byte)(value >> 16);
            output[offset + 3] = (byte)(value >> 24);
        }

        private static int Length(byte[] value)
        {
            return value == null ? 0 : value.Length;
        }

        private static int CompareBytes(byte[] left, byte[] right)
        {
            byte[] a = left ?? new byte[0];
            byte[] b = right ?? new byte[0];
            // The common prefix decides first, then length, so "ab" sorts before "abc" and null or
            // empty keys sort first.
            int shared = Math.Min(a.Length, b.Length);
            for (int index = 0; index < shared; index++)
                if (a[index] != b[index]) return a[index] < b[index] ? -1 : 1;
            return a.Length.CompareTo(b.Length);
        }

        private static string Latin1(byte[] value)
        {
            byte[] bytes = value ?? new byte[0];
            char[] chars = new char[bytes.Length];
            // Each byte becomes the char with the same code, so 0xE9 gives U+00E9. A UTF-8 "é",
            // bytes C3 A9, becomes the two chars U+00C3 U+00A9, and a replacement key has to be
            // spelled that way.
            for (int index = 0; index < bytes.Length; index++)
                chars[index] = (char)bytes[index];
            return new string(chars);
        }

        private static byte[] Latin1(string value)
        {
            string text = value ?? string.Empty;
            byte[] bytes = new byte[text.Length];
            for (int index = 0; index < text.Length; index++)
            {
                char c = text[index];
                // Below this bound each char fits one byte, so decoding the result with the
                // byte-to-char overload gives back the same string.
                if (c > 0xff)
                    throw new InvalidDataException("a .mo replacement value must be ASCII, got U+" + ((int)c).ToString("x4"));
                bytes[index] = (byte)c;
            }
            return bytes;
        }
    }
}
