// Stand-in for the array REST client library: evaluates a list call's filter text against the objects.
using System.Text.Json;
using System.Text.Json.Nodes;
using PureStorage.Rest;

namespace PureStorage.Rest2
{
    /// <summary>
    /// Filter grammar: expr = and-expr {"or" and-expr}; and-expr = unary {"and" unary};
    /// unary = "not(" expr ")" | "(" expr ")" | "contains(" field "," literal ")" | field ("=" | "!=") literal.
    /// Fields are snake_case, dotted for sub-objects (host.name); literals are quoted strings, booleans or numbers.
    /// </summary>
    internal class Filter
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };

        private readonly string text;
        private int pos;
        private JsonNode item;

        private Filter(string text) { this.text = text; }

        public static List<T> Apply<T>(string filter, IEnumerable<T> items) =>
            string.IsNullOrWhiteSpace(filter) ? items.ToList() : items.Where(i => new Filter(filter).Matches(i)).ToList();

        private bool Matches(object dto)
        {
            item = JsonSerializer.SerializeToNode(dto, Options);
            bool result = Or();
            Skip();
            if (pos < text.Length)
                Fail();
            return result;
        }

        private bool Or()
        {
            bool result = And();
            while (Word("or"))
                result = And() | result;
            return result;
        }

        private bool And()
        {
            bool result = Unary();
            while (Word("and"))
                result = Unary() & result;
            return result;
        }

        private bool Unary()
        {
            if (Word("not"))
            {
                Expect("(");
                bool inner = Or();
                Expect(")");
                return !inner;
            }
            if (Symbol("("))
            {
                bool inner = Or();
                Expect(")");
                return inner;
            }
            if (Word("contains"))
            {
                Expect("(");
                string field = Value(Field());
                Expect(",");
                string part = Literal();
                Expect(")");
                return field != null && field.Contains(part, StringComparison.Ordinal);
            }
            string value = Value(Field());
            bool equal = Symbol("=");
            if (!equal && !Symbol("!="))
                Fail();
            bool same = value == Literal();
            return equal ? same : !same;
        }

        private string Field()
        {
            Skip();
            int start = pos;
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '.'))
                pos++;
            if (pos == start)
                Fail();
            return text.Substring(start, pos - start);
        }

        private string Value(string field)
        {
            JsonNode node = item;
            foreach (string part in field.Split('.'))
                node = node is JsonObject obj ? obj[part] : null;
            if (node is JsonValue v)
                return v.TryGetValue(out string s) ? s : node.ToJsonString().ToLowerInvariant();
            return node?.ToJsonString();
        }

        private string Literal()
        {
            Skip();
            if (pos < text.Length && (text[pos] == '\'' || text[pos] == '"'))
            {
                char quote = text[pos];
                int end = text.IndexOf(quote, pos + 1);
                if (end < 0)
                    Fail();
                string s = text.Substring(pos + 1, end - pos - 1);
                pos = end + 1;
                return s;
            }
            int start = pos;
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '.' || text[pos] == '-'))
                pos++;
            if (pos == start)
                Fail();
            return text.Substring(start, pos - start).ToLowerInvariant();
        }

        private bool Word(string word)
        {
            Skip();
            if (string.Compare(text, pos, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0)
                return false;
            int after = pos + word.Length;
            if (after < text.Length && (char.IsLetterOrDigit(text[after]) || text[after] == '_'))
                return false;
            pos = after;
            return true;
        }

        private bool Symbol(string symbol)
        {
            Skip();
            if (string.CompareOrdinal(text, pos, symbol, 0, symbol.Length) != 0)
                return false;
            pos += symbol.Length;
            return true;
        }

        private void Expect(string symbol)
        {
            if (!Symbol(symbol))
                Fail();
        }

        private void Skip()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
        }

        private void Fail() =>
            throw new PureRestException($"Invalid filter at position {pos}: {text}", PureRestErrorCode.BadRequest,
                System.Net.HttpStatusCode.BadRequest);
    }
}
