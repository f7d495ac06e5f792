// Stand-in for a Neo4j server's store: nodes (labels, properties), relationships (type,
// properties) and constraints, kept per server URI in a JSON file under
// <temp>/neo4j-standin/<host>_<port>.json, loaded on first use and written back when a driver is
// disposed.
using System.Text.Json;

namespace Neo4j.Driver;

internal abstract class Entity
{
    public long Id { get; init; }
    public Dictionary<string, object?> Properties { get; init; } = [];
}

internal sealed class Node : Entity
{
    public HashSet<string> Labels { get; } = [];
    public List<Relationship> Out { get; } = [];
    public List<Relationship> In { get; } = [];
}

internal sealed class Relationship : Entity
{
    public required string Type { get; init; }
    public required Node Start { get; init; }
    public required Node End { get; init; }
}

internal sealed class Graph
{
    private static readonly Dictionary<string, Graph> Servers = [];

    private readonly string _file;
    /// <summary>Nodes by property key and value, so a pattern keyed by a property needs no scan.</summary>
    private readonly Dictionary<(string Key, object Value), HashSet<Node>> _index = [];
    private long _nextId;

    public Dictionary<long, Node> Nodes { get; } = [];
    /// <summary>Unique constraints as "Label.property".</summary>
    public HashSet<string> Constraints { get; } = [];

    private Graph(string file)
    {
        _file = file;
        if (!File.Exists(file)) return;
        var data = JsonSerializer.Deserialize<GraphData>(File.ReadAllText(file))!;
        _nextId = data.NextId;
        Constraints.UnionWith(data.Constraints);
        foreach (var n in data.Nodes)
        {
            var node = new Node { Id = n.Id };
            node.Labels.UnionWith(n.Labels);
            Nodes[n.Id] = node;
            foreach (var (key, value) in n.Properties) Set(node, key, FromJson(value));
        }
        foreach (var r in data.Relationships)
        {
            var rel = Link(new Relationship { Id = r.Id, Type = r.Type, Start = Nodes[r.Start], End = Nodes[r.End] });
            foreach (var (key, value) in r.Properties) Set(rel, key, FromJson(value));
        }
    }

    public static Graph Open(Uri uri)
    {
        var file = Path.Combine(Path.GetTempPath(), "neo4j-standin", $"{uri.Host}_{(uri.Port < 0 ? 7687 : uri.Port)}.json");
        lock (Servers)
        {
            if (!Servers.TryGetValue(file, out var graph)) Servers[file] = graph = new Graph(file);
            return graph;
        }
    }

    public void Save()
    {
        lock (this)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var data = new GraphData(
                _nextId,
                Constraints,
                Nodes.Values.Select(n => new NodeData(n.Id, n.Labels, n.Properties)).ToList(),
                Nodes.Values.SelectMany(n => n.Out).Select(r => new RelData(r.Id, r.Type, r.Start.Id, r.End.Id, r.Properties)).ToList());
            File.WriteAllText(_file, JsonSerializer.Serialize(data));
        }
    }

    public Node CreateNode(IEnumerable<string> labels)
    {
        var node = new Node { Id = _nextId++ };
        node.Labels.UnionWith(labels);
        Nodes[node.Id] = node;
        return node;
    }

    public Relationship CreateRelationship(string type, Node start, Node end) =>
        Link(new Relationship { Id = _nextId++, Type = type, Start = start, End = end });

    private static Relationship Link(Relationship rel)
    {
        rel.Start.Out.Add(rel);
        rel.End.In.Add(rel);
        return rel;
    }

    /// <summary>Sets a property; a null value removes it.</summary>
    public void Set(Entity entity, string key, object? value)
    {
        if (value is Dictionary<string, object?>)
            throw new InvalidOperationException($"Property values can only be of primitive types or arrays thereof: '{key}'");
        if (entity is Node node && entity.Properties.TryGetValue(key, out var old)) Index(key, old)?.Remove(node);
        if (value is null)
        {
            entity.Properties.Remove(key);
            return;
        }
        entity.Properties[key] = value;
        if (entity is Node indexed) Index(key, value)?.Add(indexed);
    }

    /// <summary>Nodes that may hold the value under the key: the index's, or all for lists and null.</summary>
    public IEnumerable<Node> Lookup(string key, object? value) => Index(key, value) ?? (IEnumerable<Node>)Nodes.Values;

    private HashSet<Node>? Index(string key, object? value) =>
        value is null or List<object?> ? null
        : _index.TryGetValue((key, value), out var nodes) ? nodes
        : _index[(key, value)] = [];

    public void Delete(Relationship rel)
    {
        rel.Start.Out.Remove(rel);
        rel.End.In.Remove(rel);
    }

    /// <summary>Deletes a node with its relationships.</summary>
    public void Delete(Node node)
    {
        foreach (var rel in node.Out.Concat(node.In).ToList()) Delete(rel);
        foreach (var (key, value) in node.Properties) Index(key, value)?.Remove(node);
        Nodes.Remove(node.Id);
    }

    private static object? FromJson(object? value) => value is JsonElement e ? FromJson(e) : value;

    private static object? FromJson(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => e.EnumerateArray().Select(FromJson).ToList(),
        _ => null,
    };

    private sealed record GraphData(long NextId, IEnumerable<string> Constraints, List<NodeData> Nodes, List<RelData> Relationships);
    private sealed record NodeData(long Id, IEnumerable<string> Labels, Dictionary<string, object?> Properties);
    private sealed record RelData(long Id, string Type, long Start, long End, Dictionary<string, object?> Properties);
}
