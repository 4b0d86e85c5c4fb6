using System.Text.Json;

namespace Velroria.AppStoreConnect;

/// <summary>A JSON:API relationship <c>data</c> reference (<c>{ "type", "id" }</c>).</summary>
public sealed class JsonApiRelationshipRef
{
    required public string Type { get; init; }
    required public string Id { get; init; }
}

/// <summary>
/// The <c>data</c> member of a JSON:API resource object being created (POST) or updated (PATCH).
/// </summary>
public sealed class JsonApiRequestData<TAttributes>
{
    required public string Type { get; init; }
    /// <summary>
    /// Left null on create, where the server assigns the ID; a PATCH needs it set.
    /// </summary>
    public string? Id { get; init; }
    public TAttributes? Attributes { get; init; }
    /// <summary>
    /// Values are typed object so different relationship shapes fit one dictionary; the serializer
    /// writes each by its runtime type.
    /// </summary>
    public Dictionary<string, object?>? Relationships { get; init; }
}

/// <summary>Top-level request envelope for a JSON:API create/update call.</summary>
public sealed class JsonApiRequestEnvelope<TAttributes>
{
    required public JsonApiRequestData<TAttributes> Data { get; init; }
}

/// <summary>
/// A single JSON:API resource object. <c>Attributes</c> is strongly typed per endpoint;
/// <c>Relationships</c> stays a raw <see cref="JsonElement"/> because its inner shape varies per
/// relationship.
/// </summary>
public sealed class JsonApiResourceObject<TAttributes>
{
    required public string Type { get; init; }
    required public string Id { get; init; }
    public TAttributes? Attributes { get; init; }
    /// <summary>
    /// Null when the resource has no relationships member.
    /// </summary>
    public JsonElement? Relationships { get; init; }
}

/// <summary>A JSON:API response whose primary <c>data</c> is a single resource.</summary>
public sealed class JsonApiSingleResponse<TAttributes>
{
    required public JsonApiResourceObject<TAttributes> Data { get; init; }
}

/// <summary>JSON:API pagination links. <c>next</c> is the URL of the following page.</summary>
public sealed class JsonApiPagingLinks
{
    public string? Self { get; init; }
    public string? First { get; init; }
    /// <summary>
    /// Null or absent on the last page.
    /// </summary>
    public string? Next { get; init; }
}

/// <summary>A JSON:API response whose primary <c>data</c> is a collection.</summary>
public sealed class JsonApiListResponse<TAttributes>
{
    /// <summary>
    /// Being required, a body without a data member fails deserialization instead of producing a
    /// null list.
    /// </summary>
    required public List<JsonApiResourceObject<TAttributes>> Data { get; init; }
    public JsonApiPagingLinks? Links { get; init; }
}
