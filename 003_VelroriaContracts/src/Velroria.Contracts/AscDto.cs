namespace Velroria.Contracts;

public sealed record AscAppDto(string Id, string Name, string BundleId, string? PrimaryLocale);

public sealed record AscBuildDto(string Id, string Version, string AppId, string? UploadedDate,
    string ProcessingState, bool Expired, bool UsesNonExemptEncryption);

public sealed record AscBetaGroupDto(string Id, string Name, string AppId,
    bool IsInternalGroup, bool PublicLinkEnabled, string? PublicLink, long PublicLinkLimit,
    bool FeedbackEnabled, IReadOnlyList<string> BuildIds);

public sealed record AscVersionDto(string Id, string VersionString, string State, string Platform, string AppId);

public sealed record AscReviewSubmissionDto(string Id, string State, string Platform, string AppId);

public sealed record AscOverviewDto(AscAppDto App, IReadOnlyList<AscAppDto> Apps,
    IReadOnlyList<AscBuildDto> Builds, IReadOnlyList<AscBetaGroupDto> Groups,
    IReadOnlyList<AscVersionDto> Versions, IReadOnlyList<AscReviewSubmissionDto> Submissions);

public sealed record EncryptionAnswerRequest(string AppId, bool UsesNonExemptEncryption,
    string? AppDescription = null, bool ContainsProprietaryCryptography = false,
    bool ContainsThirdPartyCryptography = false, bool AvailableOnFrenchStore = false);

public sealed record GroupBuildRequest(string BuildId, bool Add);
