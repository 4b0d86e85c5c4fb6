// Stand-in, not the product: the Velroria server's build state in memory (builds, the stand-in
// Mac that runs them, and the stand-in object storage's download links).
using System.Collections.Concurrent;
using Velroria.Contracts;

namespace Velroria.Stubs;

public sealed partial class StubWorld
{
    /// <summary>Every build, any account's; one lock for all of them keeps the Mac and the routes in step.</summary>
    public ConcurrentDictionary<Guid, StubBuild> Builds { get; } = new();
    public object BuildLock { get; } = new();
    public StandInMac Mac { get; set; } = null!;

    /// <summary>Storage links handed out: the token names the build's .ipa until it lapses.</summary>
    public ConcurrentDictionary<string, (Guid JobId, DateTimeOffset ExpiresAt)> StorageLinks { get; } = new();

    /// <summary>The account's own build, or null (another account's reads as not found).</summary>
    public StubBuild? BuildOf(StubAccount a, Guid id) =>
        Builds.TryGetValue(id, out var b) && b.Owner == a ? b : null;

    /// <summary>1 for the next build the Mac takes; null once it is no longer waiting.</summary>
    public int? QueuePosition(StubBuild b) => b.Status != JobStatus.Queued ? null
        : 1 + Builds.Values.Count(o => o.Status == JobStatus.Queued && o.Seq < b.Seq);
}

public sealed partial class StubAccount
{
    public List<StubBuild> OwnBuilds { get; } = [];
}

/// <summary>One build as the server keeps it. Changed only under <see cref="StubWorld.BuildLock"/>.</summary>
public sealed class StubBuild(StubAccount owner, BuildRequest request, int number, long seq)
{
    public Guid JobId { get; } = Guid.NewGuid();
    public StubAccount Owner { get; } = owner;
    public BuildRequest Request { get; } = request;
    /// <summary>Count-based, like the client's: the account's nth build.</summary>
    public int Number { get; } = number;
    public long Seq { get; } = seq;
    public JobStatus Status { get; set; } = JobStatus.Queued;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public decimal? BuildMinutes { get; set; }
    public ChargeTarget ChargedTo { get; set; }
    public decimal WindowCharge { get; set; }
    public decimal CreditCharge { get; set; }
    public string? ErrorStage { get; set; }
    public string? ErrorMessage { get; set; }
    public List<string> Log { get; } = [];
    public byte[]? Ipa { get; set; }
    public string? Sha256 { get; set; }
    public DateTimeOffset? ArtifactExpiresAt { get; set; }
    public bool Delivered { get; set; }

    public bool ArtifactAvailable => Ipa is not null && DateTimeOffset.UtcNow < ArtifactExpiresAt;

    public BuildDto ToDto(int? queuePosition) => new(JobId, Status, Request.RepoUrl, Request.Branch, Request.Scheme,
        Request.Configuration ?? "Release", Request.Destination, Request.InitiatedBy, CreatedAt, StartedAt, FinishedAt,
        BuildMinutes, ChargedTo, WindowCharge + CreditCharge, false, queuePosition, ErrorStage, ErrorMessage, [],
        Log.Count > 0 ? string.Join("\n", Log) : null, ArtifactAvailable, Ipa is null ? null : ArtifactExpiresAt);
}
