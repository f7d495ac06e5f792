/*
 * Immutable record that carries a read-only list of warning strings.
 */
namespace BusinessCentralGraphIndexer.Indexer;

public sealed record IndexSummary(IReadOnlyList<string> Warnings);
