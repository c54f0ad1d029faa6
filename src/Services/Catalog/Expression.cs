/*
 * Parses and evaluates mod selection conditions over mod ids. Parse splits the text into tokens at
 * whitespace and parentheses, then builds a tree by recursive descent: ParseExpression joins terms
 * on "and", and ParseTerm handles "not", parenthesised groups and runs of ids. The tree uses
 * AllNode for "and", NotNode for "not" and AnyNode for a run of ids. Eval tests a tree against a
 * selected set, Identifiers gathers every id it mentions, and ToText writes it back as condition
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvomex.ModManager.Services.Catalog
{
    /// <summary>
    /// Conditions over mod ids, such as `a b and not c`.
    /// 
    /// Grammar:
    /// expression := term ("and" term)*
    /// term     := "not" term | "(" expression ")" | id id*
    /// 
    /// Juxtaposition is disjunctive, so `a b and c` means `(a or b) and c`.
    /// The keywords are case-insensitive; an id holds when the selected set contains it.
    /// </summary>
    public static class Expression
    {
        /// <summary>
        /// Keywords and ids are both words, so Flush in Tokenize tells them apart by their text
        /// alone. This means no mod id can be spelled "and" or "not" in any letter case.
        /// </summary>
        private enum TokenKind { Id, And, Not, Open, Close }

        private readonly struct Token
        {
            public Token(TokenKind kind, string text)
            {
                Kind = kind;
                Text = text;
            }

            public TokenKind Kind { get; }
            public string Text { get; }
        }

        /// <summary>
        /// Empty or whitespace-only text yields no tokens, so ParseTerm throws "ends too early"
        /// rather than returning null, even though Eval treats null as true. Trace of "a b and not
        /// (c d)": the tokens are Id a, Id b, And, Not, Open, Id c, Id d, Close, and they parse to
        /// AllNode[AnyNode[a,b], NotNode(AnyNode[c,d])].
        /// </summary>
        public static ExprNode Parse(string text)
        {
            var tokens = Tokenize(text ?? string.Empty);
            int position = 0;
            var node = ParseExpression(tokens, ref position, text);
            // ParseExpression stops at the first token it cannot use. A stray ")" or id left over
            // is reported here, for example the trailing ")" in "a)".
            if (position < tokens.Count)
                throw new FormatException($"Unexpected \"{tokens[position].Text}\" in condition: {text}");
            return node;
        }

        public static IReadOnlyCollection<string> Identifiers(ExprNode node)
        {
            // Case-insensitive, so "Foo" and "foo" come back as one identifier.
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Collect(node);
            return found;

            // Recurses through All and Not nodes and gathers only AnyNode ids; a null node adds
            // nothing.
            void Collect(ExprNode current)
            {
                switch (current)
                {
                    case AllNode all:
                        foreach (var part in all.Parts)
                            Collect(part);
                        break;
                    case NotNode not:
                        Collect(not.Inner);
                        break;
                    case AnyNode any:
                        foreach (var id in any.Ids)
                            found.Add(id);
                        break;
                }
            }
        }

        /// <summary>
        /// Evaluates the expression against the selected mod ids.
        /// A null expression holds; with a null `selected` no id holds.
        /// </summary>
        public static bool Eval(ExprNode node, ISet<string> selected)
        {
            // AnyNode matching uses selected.Contains, so the set's own comparer decides whether
            // id case matters. Identifiers ignores case regardless.
            switch (node)
            {
                case null:
                    return true;
                case AllNode all:
                    // The parser builds an AllNode only when there are at least two parts, so a
                    // parsed AllNode is never vacuously true.
                    return all.Parts.All(part => Eval(part, selected));
                case NotNode not:
                    return !Eval(not.Inner, selected);
                case AnyNode any:
                    return selected != null && any.Ids.Any(selected.Contains);
                default:
                    throw new InvalidOperationException("Unknown node: " + node.GetType().Name);
            }
        }

        /// <summary>
        /// Parenthesised groups leave no node in the tree, so parentheses are written back only
        /// around a multi-id AnyNode under "and" or "not", and around an AllNode under "not".
        /// For example, AllNode[AnyNode[a,b], AnyNode[c]] becomes "(a b) and c".
        /// </summary>
        public static string ToText(ExprNode node) => node switch
        {
            null => string.Empty,
            AllNode all => string.Join(" and ", all.Parts.Select(part => part is AnyNode {Ids.Count: > 1} ? $"({ToText(part)})" : ToText(part))),
            NotNode not => "not " + (not.Inner is AnyNode {Ids.Count: > 1} or AllNode ? $"({ToText(not.Inner)})" : ToText(not.Inner)),
            AnyNode any => string.Join(" ", any.Ids),
            _ => string.Empty
        };

        /// <summary>
        /// Collects one or more terms separated by "and". A single term is returned unwrapped, so
        /// "a" parses to a bare AnyNode.
        /// </summary>
        private static ExprNode ParseExpression(List<Token> tokens, ref int position, string text)
        {
            var parts = new List<ExprNode> { ParseTerm(tokens, ref position, text) };
            while (position < tokens.Count && tokens[position].Kind == TokenKind.And)
            {
                position++;
                parts.Add(ParseTerm(tokens, ref position, text));
            }

            return parts.Count == 1 ? parts[0] : new AllNode(parts);
        }

        /// <summary>
        /// Checks "not", then "(", then a run of ids. Because an id run is read greedily here,
        /// juxtaposition binds tighter than "and".
        /// </summary>
        private static ExprNode ParseTerm(List<Token> tokens, ref int position, string text)
        {
            if (position >= tokens.Count)
                throw new FormatException($"Condition ends too early: {text}");

            var token = tokens[position];
            // "not" applies to the next term only, so "not a and b" means (not a) and b.
            if (token.Kind == TokenKind.Not)
            {
                position++;
                return new NotNode(ParseTerm(tokens, ref position, text));
            }

            if (token.Kind == TokenKind.Open)
            {
                position++;
                var inner = ParseExpression(tokens, ref position, text);
                if (position >= tokens.Count || tokens[position].Kind != TokenKind.Close)
                    throw new FormatException($"Missing \")\" in condition: {text}");
                position++;
                // The group's own node is returned directly; the parentheses leave nothing behind
                // in the tree.
                return inner;
            }

            // Reached for "and" or ")" where a term should start, as in "and a" or "()".
            if (token.Kind != TokenKind.Id)
                throw new FormatException($"Expected an id, found \"{token.Text}\" in condition: {text}");

            var ids = new List<string>();
            // Reads ids until a keyword, parenthesis or the end, so "a b c" becomes one AnyNode
            // with three ids.
            while (position < tokens.Count && tokens[position].Kind == TokenKind.Id)
            {
                ids.Add(tokens[position].Text);
                position++;
            }

            return new AnyNode(ids);
        }

        private static List<Token> Tokenize(string text)
        {
            var tokens = new List<Token>();
            var word = new System.Text.StringBuilder();

            // Turns the buffered word into a token; it is called at every separator and once more
            // after the loop, so the final word is not lost.
            void Flush()
            {
                if (word.Length == 0)
                    return;

                var value = word.ToString();
                word.Clear();
                if (value.Equals("and", StringComparison.OrdinalIgnoreCase))
                    tokens.Add(new Token(TokenKind.And, value));
                else if (value.Equals("not", StringComparison.OrdinalIgnoreCase))
                    tokens.Add(new Token(TokenKind.Not, value));
                else
                    tokens.Add(new Token(TokenKind.Id, value));
            }

            // Parentheses count as separators even without spaces, so "(a)b" splits into "(", "a",
            // ")", "b".
            foreach (char current in text)
            {
                if (char.IsWhiteSpace(current))
                {
                    Flush();
                }
                else if (current == '(')
                {
                    Flush();
                    tokens.Add(new Token(TokenKind.Open, "("));
                }
                else if (current == ')')
                {
                    Flush();
                    tokens.Add(new Token(TokenKind.Close, ")"));
                }
                else
                {
                    word.Append(current);
                }
            }

            Flush();
            return tokens;
        }
    }

    /// <summary>A parsed condition.</summary>
    public abstract class ExprNode
    {
        protected ExprNode()
        {
        }
    }

    /// <summary>`and`: every part must hold at once.</summary>
    public sealed class AllNode : ExprNode
    {
        public AllNode(IEnumerable<ExprNode> parts)
        {
            // The parts are copied into a new list, so later changes to the caller's sequence do
            // not reach the node.
            Parts = parts.ToList();
        }

        public IReadOnlyList<ExprNode> Parts { get; }
    }

    /// <summary>`not`: holds when the inner term does not.</summary>
    public sealed class NotNode : ExprNode
    {
        public NotNode(ExprNode inner)
        {
            Inner = inner;
        }

        public ExprNode Inner { get; }
    }

    /// <summary>
    /// One or more juxtaposed ids: holds if *any* of them is selected.
    /// </summary>
    public sealed class AnyNode : ExprNode
    {
        public AnyNode(IEnumerable<string> ids)
        {
            Ids = ids.ToList();
        }

        public IReadOnlyList<string> Ids { get; }
    }
}
