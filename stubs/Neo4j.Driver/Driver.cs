// Stand-in for Neo4j's .NET driver (no registry here serves it): only the members this project
// calls. Statements run at once against the in-process graph of Graph.cs, read by Cypher.cs.
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Neo4j.Driver;

public interface IAuthToken;

public static class AuthTokens
{
    /// <summary>The credentials are accepted as given.</summary>
    public static IAuthToken Basic(string username, string password) => new BasicAuthToken(username, password);

    private sealed record BasicAuthToken(string Username, string Password) : IAuthToken;
}

public static class GraphDatabase
{
    /// <summary>Connects to the graph kept for the URI's host and port.</summary>
    public static IDriver Driver(string uri, IAuthToken authToken) => new GraphDriver(Graph.Open(new Uri(uri)));
}

public interface IDriver : IAsyncDisposable
{
    IAsyncSession AsyncSession();
}

public interface IAsyncSession : IAsyncDisposable
{
    Task<IResultCursor> RunAsync(string query);
    Task<IResultCursor> RunAsync(string query, object parameters);
}

public interface IResultCursor
{
    Task<List<IRecord>> ToListAsync();
    Task ConsumeAsync();
}

/// <summary>One result row, keyed by the RETURN aliases.</summary>
public interface IRecord : IReadOnlyDictionary<string, object?>;

public static class ValueExtensions
{
    /// <summary>Reads a value as T; a missing (null) value reads as default.</summary>
    public static T As<T>(this object? value) => value switch
    {
        null => default!,
        T typed => typed,
        _ => (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture),
    };
}

internal sealed class GraphDriver(Graph graph) : IDriver
{
    public IAsyncSession AsyncSession() => new Session(graph);

    /// <summary>Writes the graph back to its file, as a server keeps its data.</summary>
    public ValueTask DisposeAsync()
    {
        graph.Save();
        return ValueTask.CompletedTask;
    }
}

internal sealed class Session(Graph graph) : IAsyncSession
{
    public Task<IResultCursor> RunAsync(string query) => RunAsync(query, new Dictionary<string, object?>());

    public Task<IResultCursor> RunAsync(string query, object parameters)
    {
        lock (graph)
        {
            var map = (Dictionary<string, object?>)ToValue(parameters)!;
            return Task.FromResult<IResultCursor>(new ResultCursor(Cypher.Run(graph, query, map)));
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Turns a parameter into a Cypher value: integers to long, other numbers to double,
    /// dictionaries and objects (anonymous ones) to maps, other sequences to lists.
    /// </summary>
    private static object? ToValue(object? value) => value switch
    {
        null or string or bool or long or double => value,
        int or short or byte or sbyte or uint or ushort or ulong => Convert.ToInt64(value, CultureInfo.InvariantCulture),
        float or decimal => Convert.ToDouble(value, CultureInfo.InvariantCulture),
        char c => c.ToString(),
        IDictionary map => map.Keys.Cast<object>().ToDictionary(k => k.ToString()!, k => ToValue(map[k])),
        IEnumerable list => list.Cast<object?>().Select(ToValue).ToList(),
        _ => value.GetType().GetProperties().ToDictionary(p => p.Name, p => ToValue(p.GetValue(value))),
    };
}

internal sealed class ResultCursor(List<IRecord> records) : IResultCursor
{
    public Task<List<IRecord>> ToListAsync() => Task.FromResult(records);

    public Task ConsumeAsync() => Task.CompletedTask;
}

internal sealed class Record(Dictionary<string, object?> values) : ReadOnlyDictionary<string, object?>(values), IRecord;
