using System.Text.Json;
namespace Bravebex.Contracts;

/// Document replica routed over federation. Data is the entity JSON
/// blob; Hash is the content hash of that blob.
public record ReplicaDocument(
    string Kind,
    string Key,
    long Clock,
    Guid Origin,
    bool Deleted,
    JsonElement Data,
    string Hash);
