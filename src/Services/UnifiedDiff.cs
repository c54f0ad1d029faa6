using System;
using System.Collections.Generic;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// The subset of the unified diff format that WoWs mods actually ship: context hunks with
    /// @@ headers. Where a hunk does not line up at its header line the nearest exact match is
    /// taken, so a patch aimed at a slightly different file revision still lands where it
    /// belongs. Content that is not a patch at all fails for lack of hunks.
    /// </summary>
    internal static class UnifiedDiff
    {
        internal sealed class Hunk
        {
            public int OldStart, OldCount, NewCount;
            public List<string> Before = new List<string>();
            public List<string> After = new List<string>();
            public bool Complete => Before.Count >= OldCount && After.Count >= NewCount;
        }

        internal sealed class PatchException : Exception
        {
            public PatchException(string message) : base(message) { }
        }

        internal static List<Hunk> Parse(string patchText)
        {
            var hunks = new List<Hunk>();
            Hunk current = null;
            foreach (string line in patchText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                if (line.StartsWith("@@", StringComparison.Ordinal))
                {
                    current = ParseHeader(line);
                    hunks.Add(current);
                    continue;
                }
                if (current == null || current.Complete)
                    continue;
                // An empty line inside a hunk is the unprefixed form of a blank context line.
                if (line.Length == 0) { current.Before.Add(string.Empty); current.After.Add(string.Empty); continue; }
                string text = line.Substring(1);
                switch (line[0])
                {
                    case ' ':
                        current.Before.Add(text); current.After.Add(text); break;
                    case '-':
                        current.Before.Add(text); break;
                    case '+':
                        current.After.Add(text); break;
                    default:
                        // "\ No newline at end of file" and any other line carry no content.
                        break;
                }
            }
            if (hunks.Count == 0)
                throw new PatchException("the patch contains no hunks");
            return hunks;
        }

        private static Hunk ParseHeader(string header)
        {
            var (oldStart, oldCount) = Range(header, '-');
            var (newStart, newCount) = Range(header, '+');
            return new Hunk { OldStart = oldStart, OldCount = oldCount, NewCount = newCount };
        }

        private static Tuple<int, int> Range(string header, char sign)
        {
            int i = header.IndexOf(sign);
            if (i < 0) throw new PatchException("malformed hunk header: " + header);
            int j = i + 1;
            while (j < header.Length && (char.IsDigit(header[j]) || header[j] == ',')) j++;
            var numbers = header.Substring(i + 1, j - i - 1).Split(',');
            // A bare "-12" range means one line, matching `patch(1)`.
            int count = 1;
            if (!int.TryParse(numbers[0], out int start) ||
                (numbers.Length > 1 && !int.TryParse(numbers[1], out count)))
                throw new PatchException("malformed hunk header: " + header);
            return Tuple.Create(start, count);
        }

        /// <returns>(new text, hunks applied, hunks skipped)</returns>
        internal static string Apply(string text, string patchText, out int hunksApplied, out int hunksSkipped)
        {
            string eol = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
            var lines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
            bool hadTrailingEol = lines.Count > 0 && lines[lines.Count - 1].Length == 0;
            if (hadTrailingEol) lines.RemoveAt(lines.Count - 1);

            var hunks = Parse(patchText);
            int offset = 0;
            hunksApplied = 0;
            hunksSkipped = 0;
            int alreadyApplied = 0;
            foreach (var hunk in hunks)
            {
                int expected = hunk.OldStart + offset;
                if (hunk.OldCount > 0) expected -= 1;
                int at = Locate(lines, hunk, expected);
                if (at < 0)
                {
                    // A hunk that does not match may already be present in the file.
                    if (AlreadyApplied(lines, hunk)) alreadyApplied++;
                    hunksSkipped++;
                    continue;
                }
                lines.RemoveRange(at, hunk.Before.Count);
                lines.InsertRange(at, hunk.After);
                offset += (at - expected) + (hunk.After.Count - hunk.Before.Count);
                hunksApplied++;
            }
            if (hunksApplied == 0 && alreadyApplied < hunks.Count)
                throw new PatchException("not one of the " + hunks.Count +
                    " hunks matches the file - the patch does not belong to this game version");
            // A file whose every hunk is already on disk is a satisfied patch, not an
            // all-skip failure, so the caller's success accounting counts it as applied.
            if (hunksApplied == 0) hunksApplied = alreadyApplied;
            string result = string.Join(eol, lines);
            if (hadTrailingEol) result += eol;
            return result;
        }

        /// <summary>
        /// True when the hunk's post-image already sits in the file at any position.
        /// An empty post-image never counts, since it would match anywhere.
        /// </summary>
        private static bool AlreadyApplied(List<string> lines, Hunk hunk) {
            List<string> block = hunk.After;
            if (block.Count == 0 || block.Count > lines.Count) return false;
            for (int at = 0; at + block.Count <= lines.Count; at++) {
                bool hit = true;
                for (int i = 0; i < block.Count; i++)
                    if (!string.Equals(lines[at + i], block[i], StringComparison.Ordinal)) { hit = false; break; }
                if (hit) return true;
            }
            return false;
        }

        private static int Locate(List<string> lines, Hunk hunk, int expected)
        {
            if (Matches(lines, hunk.Before, expected)) return expected;
            int maxDistance = Math.Max(expected, lines.Count - expected) + 1;
            for (int d = 1; d <= maxDistance; d++)
            {
                if (Matches(lines, hunk.Before, expected - d)) return expected - d;
                if (Matches(lines, hunk.Before, expected + d)) return expected + d;
            }
            return -1;
        }

        private static bool Matches(List<string> lines, List<string> block, int at)
        {
            if (at < 0 || at + block.Count > lines.Count) return false;
            for (int i = 0; i < block.Count; i++)
                if (!string.Equals(lines[at + i], block[i], StringComparison.Ordinal)) return false;
            return true;
        }
    }
}
