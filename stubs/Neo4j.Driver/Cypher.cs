// Stand-in for Neo4j's Cypher engine: reads the clauses UNWIND, MATCH, MERGE, SET (= and +=),
// DELETE, DETACH DELETE, RETURN ... AS and CREATE CONSTRAINT with their node and relationship
// patterns, and runs them against the Graph. A statement it cannot read throws before it changes
// anything, as a server would.
using System.Globalization;
using System.Text;
using Row = System.Collections.Generic.Dictionary<string, object?>;

namespace Neo4j.Driver;

internal sealed class Cypher
{
    private sealed record NodePattern(string Variable, List<string> Labels, List<(string Key, Func<Row, object?> Eval)> Properties);
    private sealed record RelPattern(string Variable, string? Type, List<(string Key, Func<Row, object?> Eval)> Properties, int Direction);
    private sealed record Pattern(List<NodePattern> Nodes, List<RelPattern> Rels);

    private readonly Graph _graph;
    private readonly IReadOnlyDictionary<string, object?> _parameters;
    private readonly List<(string Kind, string Text)> _tokens = [];
    private int _pos;
    private int _anonymous;

    private Cypher(Graph graph, string text, IReadOnlyDictionary<string, object?> parameters)
    {
        _graph = graph;
        _parameters = parameters;
        Tokenize(text);
    }

    public static List<IRecord> Run(Graph graph, string text, IReadOnlyDictionary<string, object?> parameters)
    {
        var query = new Cypher(graph, text, parameters);
        if (query.IsKeyword("CREATE") && query.IsKeyword("CONSTRAINT", 1))
        {
            query.CreateConstraint();
            return [];
        }

        var clauses = new List<Func<List<Row>, IEnumerable<Row>>>();
        var returns = false;
        while (query._pos < query._tokens.Count && !returns)
        {
            returns = query.IsKeyword("RETURN");
            clauses.Add(query.Clause());
        }
        if (query._pos < query._tokens.Count) throw query.Error("the end of the statement");

        List<Row> rows = [new Row()];
        foreach (var clause in clauses) rows = clause(rows).ToList();
        return returns ? rows.Select(r => (IRecord)new Record(r)).ToList() : [];
    }

    // ─── Clauses ─────────────────────────────────────────────────────────────

    private Func<List<Row>, IEnumerable<Row>> Clause()
    {
        if (Keyword("UNWIND"))
        {
            var list = Expression().Eval;
            ExpectKeyword("AS");
            var variable = Name();
            return rows => rows.SelectMany(row => list(row) switch
            {
                null => [],
                List<object?> items => items.Select(item => With(row, variable, item)),
                var single => [With(row, variable, single)],
            });
        }
        if (Keyword("MATCH"))
        {
            var patterns = new List<Pattern> { ReadPattern() };
            while (Symbol(",")) patterns.Add(ReadPattern());
            return rows => patterns.Aggregate((IEnumerable<Row>)rows, (acc, p) => acc.SelectMany(row => Match(p, row)));
        }
        if (Keyword("MERGE"))
        {
            var pattern = ReadPattern();
            return rows => rows.SelectMany(row =>
            {
                var found = Match(pattern, row).ToList();
                return found.Count > 0 ? found : [Create(pattern, row)];
            });
        }
        if (Keyword("SET"))
        {
            var items = new List<Action<Row>> { SetItem() };
            while (Symbol(",")) items.Add(SetItem());
            return rows =>
            {
                foreach (var row in rows) items.ForEach(item => item(row));
                return rows;
            };
        }
        var detach = Keyword("DETACH");
        if (Keyword("DELETE"))
        {
            var variables = new List<string> { Name() };
            while (Symbol(",")) variables.Add(Name());
            return rows => Delete(rows, variables, detach);
        }
        if (detach) throw Error("DELETE");
        if (Keyword("RETURN"))
        {
            var items = new List<(Func<Row, object?> Eval, string Alias)>();
            do
            {
                var (eval, text) = Expression();
                items.Add((eval, Keyword("AS") ? Name() : text));
            } while (Symbol(","));
            return rows => rows.Select(row => items.ToDictionary(i => i.Alias, i => i.Eval(row)));
        }
        throw Error("a clause");
    }

    private void CreateConstraint()
    {
        ExpectKeyword("CREATE");
        ExpectKeyword("CONSTRAINT");
        if (!IsKeyword("IF") && !IsKeyword("FOR")) Name(); // constraint name
        var ifNotExists = Keyword("IF");
        if (ifNotExists)
        {
            ExpectKeyword("NOT");
            ExpectKeyword("EXISTS");
        }
        ExpectKeyword("FOR");
        var node = ReadNode();
        if (node.Labels.Count != 1) throw Error("one label");
        ExpectKeyword("REQUIRE");
        if (Name() != node.Variable) throw Error(node.Variable);
        Expect(".");
        var property = Name();
        ExpectKeyword("IS");
        ExpectKeyword("UNIQUE");
        if (_pos < _tokens.Count) throw Error("the end of the statement");
        if (!_graph.Constraints.Add($"{node.Labels[0]}.{property}") && !ifNotExists)
            throw new InvalidOperationException("An equivalent constraint already exists");
    }

    private Action<Row> SetItem()
    {
        var variable = Name();
        if (Symbol("."))
        {
            var key = Name();
            Expect("=");
            var value = Expression().Eval;
            return row =>
            {
                if (Target(row, variable) is { } entity) _graph.Set(entity, key, value(row));
            };
        }
        var replace = !Symbol("+=");
        if (replace) Expect("=");
        var map = Expression().Eval;
        return row =>
        {
            if (Target(row, variable) is not { } entity) return;
            var values = map(row) switch
            {
                Row m => m,
                Entity e => new Row(e.Properties),
                var other => throw new InvalidOperationException($"Expected a map but was {other}"),
            };
            if (replace)
                foreach (var key in entity.Properties.Keys.Except(values.Keys).ToList()) _graph.Set(entity, key, null);
            foreach (var (key, value) in values) _graph.Set(entity, key, value);
        };
    }

    private IEnumerable<Row> Delete(List<Row> rows, List<string> variables, bool detach)
    {
        var doomed = rows.SelectMany(row => variables.Select(v => Lookup(row, v))).OfType<Entity>().Distinct().ToList();
        var busy = doomed.OfType<Node>().FirstOrDefault(n => n.Out.Concat(n.In).Any(r => !doomed.Contains(r)));
        if (!detach && busy is not null)
            throw new InvalidOperationException($"Cannot delete node<{busy.Id}>, because it still has relationships. To delete this node, you must first delete its relationships.");
        foreach (var rel in doomed.OfType<Relationship>()) _graph.Delete(rel);
        foreach (var node in doomed.OfType<Node>()) _graph.Delete(node);
        return rows;
    }

    // ─── Patterns ────────────────────────────────────────────────────────────

    private Pattern ReadPattern()
    {
        var pattern = new Pattern([ReadNode()], []);
        while (true)
        {
            int direction;
            if (Symbol("<-")) direction = -1;
            else if (Symbol("-")) direction = 0;
            else return pattern;

            Expect("[");
            var variable = Peek().Kind == "name" ? Name() : Anonymous();
            var type = Symbol(":") ? Name() : null;
            var properties = ReadProperties();
            Expect("]");
            if (direction == 0 && Symbol("->")) direction = 1;
            else Expect("-");
            pattern.Rels.Add(new RelPattern(variable, type, properties, direction));
            pattern.Nodes.Add(ReadNode());
        }
    }

    private NodePattern ReadNode()
    {
        Expect("(");
        var variable = Peek().Kind == "name" ? Name() : Anonymous();
        var labels = new List<string>();
        while (Symbol(":")) labels.Add(Name());
        var properties = ReadProperties();
        Expect(")");
        return new NodePattern(variable, labels, properties);
    }

    private List<(string Key, Func<Row, object?> Eval)> ReadProperties()
    {
        var properties = new List<(string, Func<Row, object?>)>();
        if (!Symbol("{") || Symbol("}")) return properties;
        do
        {
            var key = Name();
            Expect(":");
            properties.Add((key, Expression().Eval));
        } while (Symbol(","));
        Expect("}");
        return properties;
    }

    private string Anonymous() => $"  anon{_anonymous++}";

    private IEnumerable<Row> Match(Pattern pattern, Row row)
    {
        var rows = BindNode(pattern.Nodes[0], row, null);
        for (var i = 0; i < pattern.Rels.Count; i++)
        {
            var (rel, from, to) = (pattern.Rels[i], pattern.Nodes[i].Variable, pattern.Nodes[i + 1]);
            rows = rows.SelectMany(r => Expand(rel, (Node)r[from]!, to, r));
        }
        return rows;
    }

    private IEnumerable<Row> BindNode(NodePattern pattern, Row row, Node? end)
    {
        var wanted = Evaluate(pattern.Properties, row);
        IEnumerable<Node> candidates = row.TryGetValue(pattern.Variable, out var bound) ? [(Node)bound!]
            : end is not null ? [end]
            : wanted.Count > 0 ? _graph.Lookup(wanted[0].Key, wanted[0].Value)
            : _graph.Nodes.Values;
        return candidates
            .Where(n => (end is null || n == end) && pattern.Labels.All(n.Labels.Contains) && Fits(n, wanted))
            .ToList()
            .Select(n => With(row, pattern.Variable, n));
    }

    private IEnumerable<Row> Expand(RelPattern pattern, Node from, NodePattern to, Row row)
    {
        var wanted = Evaluate(pattern.Properties, row);
        var rels = pattern.Direction switch { 1 => from.Out, -1 => from.In, _ => from.Out.Concat(from.In) };
        return rels
            .Where(r => (pattern.Type is null || r.Type == pattern.Type) && Fits(r, wanted)
                        && (!row.TryGetValue(pattern.Variable, out var bound) || bound == r))
            .ToList()
            .SelectMany(r => BindNode(to, With(row, pattern.Variable, r), r.Start == from ? r.End : r.Start));
    }

    /// <summary>Creates what a MERGE pattern names and is not yet bound in the row.</summary>
    private Row Create(Pattern pattern, Row row)
    {
        var result = new Row(row);
        var nodeValues = pattern.Nodes.Select(n => Evaluate(n.Properties, row)).ToList();
        var relValues = pattern.Rels.Select(r => Evaluate(r.Properties, row)).ToList();
        if (nodeValues.Concat(relValues).SelectMany(v => v).FirstOrDefault(p => p.Value is null) is { Key: not null } missing)
            throw new InvalidOperationException($"Cannot merge the following node because of null property value for '{missing.Key}'");

        for (var i = 0; i < pattern.Nodes.Count; i++)
            if (!result.ContainsKey(pattern.Nodes[i].Variable))
                result[pattern.Nodes[i].Variable] = Fill(_graph.CreateNode(pattern.Nodes[i].Labels), nodeValues[i]);
        for (var i = 0; i < pattern.Rels.Count; i++)
        {
            var rp = pattern.Rels[i];
            if (rp.Type is null) throw new InvalidOperationException("A relationship to MERGE needs a type");
            var (start, end) = (pattern.Nodes[i].Variable, pattern.Nodes[i + 1].Variable);
            if (rp.Direction < 0) (start, end) = (end, start);
            result[rp.Variable] = Fill(_graph.CreateRelationship(rp.Type, (Node)result[start]!, (Node)result[end]!), relValues[i]);
        }
        return result;
    }

    private Entity Fill(Entity entity, List<(string Key, object? Value)> values)
    {
        foreach (var (key, value) in values) _graph.Set(entity, key, value);
        return entity;
    }

    private static List<(string Key, object? Value)> Evaluate(List<(string Key, Func<Row, object?> Eval)> properties, Row row) =>
        properties.Select(p => (p.Key, p.Eval(row))).ToList();

    private static bool Fits(Entity entity, List<(string Key, object? Value)> wanted) =>
        wanted.All(w => Same(entity.Properties.GetValueOrDefault(w.Key), w.Value));

    /// <summary>Cypher equality: null equals nothing, and numbers compare by value.</summary>
    private static bool Same(object? a, object? b) => (a, b) switch
    {
        (null, _) or (_, null) => false,
        (long or double, long or double) => Convert.ToDouble(a, CultureInfo.InvariantCulture) == Convert.ToDouble(b, CultureInfo.InvariantCulture),
        (List<object?> x, List<object?> y) => x.Count == y.Count && x.Zip(y).All(p => Same(p.First, p.Second)),
        _ => a.Equals(b),
    };

    private static Row With(Row row, string variable, object? value) => new(row) { [variable] = value };

    private static object? Lookup(Row row, string variable) =>
        row.TryGetValue(variable, out var value) ? value : throw new InvalidOperationException($"Variable `{variable}` not defined");

    private static Entity? Target(Row row, string variable) => Lookup(row, variable) switch
    {
        null => null,
        Entity entity => entity,
        var other => throw new InvalidOperationException($"Type mismatch: expected a node or relationship but was {other}"),
    };

    // ─── Expressions: $param, literal, variable(.property)* ─────────────────

    private (Func<Row, object?> Eval, string Text) Expression()
    {
        var (kind, text) = Peek();
        _pos++;
        Func<Row, object?> eval;
        if (kind == "param")
        {
            if (!_parameters.TryGetValue(text, out var value))
                throw new InvalidOperationException($"Expected parameter(s): {text}");
            eval = _ => value;
            text = "$" + text;
        }
        else if (kind == "string") eval = _ => text;
        else if (kind == "number")
        {
            object number = long.TryParse(text, CultureInfo.InvariantCulture, out var l) ? l : double.Parse(text, CultureInfo.InvariantCulture);
            eval = _ => number;
        }
        else if (kind == "name" && text.ToUpperInvariant() is "TRUE" or "FALSE" or "NULL")
        {
            object? literal = text.ToUpperInvariant() == "NULL" ? null : text.ToUpperInvariant() == "TRUE";
            eval = _ => literal;
        }
        else if (kind == "name")
        {
            var variable = text;
            eval = row => Lookup(row, variable);
            while (Symbol("."))
            {
                var key = Name();
                var inner = eval;
                eval = row => inner(row) switch
                {
                    null => null,
                    Entity e => e.Properties.GetValueOrDefault(key),
                    Row m => m.GetValueOrDefault(key),
                    var other => throw new InvalidOperationException($"Type mismatch: cannot read '{key}' of {other}"),
                };
                text += "." + key;
            }
        }
        else
        {
            _pos--;
            throw Error("an expression");
        }
        return (eval, text);
    }

    // ─── Tokens ──────────────────────────────────────────────────────────────

    private void Tokenize(string text)
    {
        var i = 0;
        bool NameChar(int at) => at < text.Length && (char.IsLetterOrDigit(text[at]) || text[at] == '_');
        while (i < text.Length)
        {
            var c = text[i];
            var start = i;
            if (char.IsWhiteSpace(c)) i++;
            else if (char.IsLetter(c) || c == '_')
            {
                while (NameChar(i)) i++;
                _tokens.Add(("name", text[start..i]));
            }
            else if (c == '$')
            {
                for (i++; NameChar(i);) i++;
                _tokens.Add(("param", text[(start + 1)..i]));
            }
            else if (char.IsDigit(c))
            {
                while (i < text.Length && (char.IsDigit(text[i]) || (text[i] == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))) i++;
                _tokens.Add(("number", text[start..i]));
            }
            else if (c is '\'' or '"' or '`')
            {
                var sb = new StringBuilder();
                for (i++; i < text.Length && text[i] != c; i++)
                    sb.Append(text[i] == '\\' && c != '`' && i + 1 < text.Length ? text[++i] : text[i]);
                if (i++ >= text.Length) throw new InvalidOperationException($"Unterminated {c} at {start}");
                _tokens.Add((c == '`' ? "name" : "string", sb.ToString()));
            }
            else
            {
                var two = i + 1 < text.Length ? text.Substring(i, 2) : "";
                var symbol = two is "+=" or "->" or "<-" ? two : c.ToString();
                i += symbol.Length;
                _tokens.Add(("symbol", symbol));
            }
        }
    }

    private (string Kind, string Text) Peek(int ahead = 0) =>
        _pos + ahead < _tokens.Count ? _tokens[_pos + ahead] : ("end", "");

    private bool IsKeyword(string word, int ahead = 0) =>
        Peek(ahead).Kind == "name" && Peek(ahead).Text.Equals(word, StringComparison.OrdinalIgnoreCase);

    private bool Keyword(string word)
    {
        if (!IsKeyword(word)) return false;
        _pos++;
        return true;
    }

    private void ExpectKeyword(string word)
    {
        if (!Keyword(word)) throw Error(word);
    }

    private bool Symbol(string symbol)
    {
        if (Peek() != ("symbol", symbol)) return false;
        _pos++;
        return true;
    }

    private void Expect(string symbol)
    {
        if (!Symbol(symbol)) throw Error($"'{symbol}'");
    }

    private string Name()
    {
        if (Peek().Kind != "name") throw Error("a name");
        return _tokens[_pos++].Text;
    }

    private InvalidOperationException Error(string expected) =>
        new($"Invalid input '{Peek().Text}' (token {_pos}): expected {expected} (Neo.ClientError.Statement.SyntaxError)");
}
