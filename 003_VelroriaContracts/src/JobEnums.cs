/*
 * Declares the job status and job-origin enums, each written to JSON as its member name rather
 * than a number.
 */
using System.Text.Json.Serialization;

namespace Velroria.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum JobStatus
{
    Queued,
    Assigned,
    Running,
    Succeeded,
    Failed,
    Cancelled,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum InitiatedBy
{
    Human,
    McpClaude,
    McpCodex,
    McpCursor,
    Api,
}
