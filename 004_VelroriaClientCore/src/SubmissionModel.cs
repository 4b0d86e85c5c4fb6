/*
 * Turns App Store Connect version, review submission and TestFlight build records into the titles,
 * explanations and tones the Submit section shows. Raw state strings go through StateName, Explain
 * and Tone, which Current and Describe combine into one StatusLine; Current prefers a live review
 * submission and falls back to the newest version. Builds are classified by Stage, whose order of
 * checks drives BuildStatus and gates CanSubmitBetaReview. The class keeps no state, so Change
 * needs the caller to hold the previous refresh's versions.
 */
using Velroria.Contracts;

namespace Velroria.Client;

/// <summary>
/// Title, body text and tone shown for a version or build; Tone selects the styling.
/// </summary>
public sealed record StatusLine(string Title, string Text, StatusTone Tone);

// What the Submit section says about an App Store version and a TestFlight build.
public static class SubmissionModel
{
    public const string EncryptionQuestion =
        "Does this app use encryption beyond what iOS provides, such as its own algorithms or standard ones like AES? " +
        "Using only HTTPS and Apple's own APIs counts as No.";

    public const string ProprietaryQuestion = "Does it implement proprietary (non-standard) encryption algorithms?";
    public const string ThirdPartyQuestion =
        "Does it implement standard encryption algorithms instead of, or in addition to, using Apple's operating system?";

    public const string FranceQuestion = "Will the app be available on the App Store in France?";

    public const string EncryptionHelp =
        "Most apps answer No. If yours does, adding ITSAppUsesNonExemptEncryption = NO to the app's Info.plist " +
        "answers it for every future build automatically.";

    // Apple's own word for `state`, so a version detail reads the way App Store Connect
    // shows it. Anything Apple adds later falls back to its raw name in title case with
    // spaces, which is still English rather than an underscore.
    public static string StateName(string state) => state switch
    {
        "PREPARE_FOR_SUBMISSION" or "READY_FOR_REVIEW" => "Preparing for Submission",
        "WAITING_FOR_REVIEW" => "Waiting for Review",
        "IN_REVIEW" => "In Review",
        "PENDING_APPLE_RELEASE" => "Approved, Apple Will Release",
        "PENDING_DEVELOPER_RELEASE" => "Approved, Ready for You to Release",
        "PROCESSING_FOR_APP_STORE" or "PROCESSING_FOR_DISTRIBUTION" => "Processing for the App Store",
        "READY_FOR_DISTRIBUTION" or "READY_FOR_SALE" or "ACCEPTED" => "Live on the App Store",
        "REJECTED" or "METADATA_REJECTED" => "Rejected",
        "INVALID_BINARY" => "Invalid Binary",
        "DEVELOPER_REJECTED" => "Withdrawn by You",
        "DEVELOPER_REMOVED_FROM_SALE" or "REMOVED_FROM_SALE" => "Removed from Sale",
        "WAITING_FOR_EXPORT_COMPLIANCE" => "Waiting for Export Compliance",
        "REPLACED_WITH_NEW_VERSION" => "Replaced by a Newer Version",
        "UNRESOLVED_ISSUES" => "Needs Your Attention",
        "CANCELING" => "Canceling",
        "COMPLETING" => "Completing",
        "COMPLETE" => "Review Complete",
        "PREORDER_READY_FOR_SALE" => "Ready for Pre-Order",
        "PENDING_CONTRACT" => "Waiting for Your Agreements",
        _ => Title(state),
    };

    /// <summary>
    /// States not listed here, such as PREPARE_FOR_SUBMISSION, REPLACED_WITH_NEW_VERSION or any
    /// unknown state, are Neutral. Current reads Good and Bad as settled outcomes, so both
    /// approved-but-unreleased states count as Good.
    /// </summary>
    public static StatusTone Tone(string state) => state switch
    {
        "READY_FOR_SALE" or "READY_FOR_DISTRIBUTION" or "ACCEPTED" or "COMPLETE"
            or "PENDING_DEVELOPER_RELEASE" or "PENDING_APPLE_RELEASE" => StatusTone.Good,
        "INVALID_BINARY" or "REJECTED" or "METADATA_REJECTED" => StatusTone.Bad,
        "UNRESOLVED_ISSUES" or "REMOVED_FROM_SALE" or "WAITING_FOR_EXPORT_COMPLIANCE"
            or "PENDING_CONTRACT" or "DEVELOPER_REJECTED" or "DEVELOPER_REMOVED_FROM_SALE" => StatusTone.Attention,
        "WAITING_FOR_REVIEW" or "PROCESSING_FOR_DISTRIBUTION" or "IN_REVIEW" or "CANCELING"
            or "PROCESSING_FOR_APP_STORE" or "COMPLETING" => StatusTone.Busy,
        _ => StatusTone.Neutral,
    };

    // What the state means for the person waiting on it, in Apple's own review phases.
    public static string Explain(string state) => state switch
    {
        "PREPARE_FOR_SUBMISSION" or "READY_FOR_REVIEW" =>
            "This version has not been sent to Apple yet. Finish its details in App Store Connect and submit it.",
        "WAITING_FOR_REVIEW" => "Apple has the version and has not started reviewing it. Reviews usually start within a day.",
        "IN_REVIEW" => "An App Review team member is looking at the version now.",
        "PENDING_APPLE_RELEASE" => "Approved. Apple releases it on the date you chose.",
        "PENDING_DEVELOPER_RELEASE" => "Approved. Release it from App Store Connect when you are ready.",
        "PROCESSING_FOR_APP_STORE" or "PROCESSING_FOR_DISTRIBUTION" => "Approved and being prepared. It appears on the App Store shortly.",
        "READY_FOR_DISTRIBUTION" or "READY_FOR_SALE" or "ACCEPTED" => "This version is available on the App Store.",
        "REJECTED" or "METADATA_REJECTED" =>
            "Apple found a problem. The reasons are in the Resolution Center in App Store Connect; fix them and submit again.",
        "INVALID_BINARY" => "Apple could not process the build. Archive a new build and attach it to the version.",
        "UNRESOLVED_ISSUES" => "Apple is waiting for something from you. Open the Resolution Center in App Store Connect.",
        "DEVELOPER_REJECTED" => "You withdrew this submission from review.",
        "WAITING_FOR_EXPORT_COMPLIANCE" =>
            "Apple needs the export compliance answer for the build before review can start. Answer it under TestFlight Builds.",
        _ => "",
    };

    // The version the Submit section is about: the one under review or waiting on Apple
    // when there is one, so nothing older outranks it, otherwise the most recently
    // created. A submission's `versions` are version strings, so it joins on those.
    public static StatusLine Current(
        IReadOnlyList<AscVersionDto> versions, IReadOnlyList<AscReviewSubmissionDto> submissions)
    {
        // Also reached through the recursive call below when there are no versions and no
        // submission is live, so that case gets the same placeholder.
        if (versions.Count == 0 && submissions.Count == 0)
        {
            return new StatusLine("No Versions Yet",
                "This app has no App Store version in App Store Connect. Create one there to start a review.",
                StatusTone.Neutral);
        }
        // These are the submission states still in progress. If several submissions match, the
        // first in list order wins.
        var live = submissions.FirstOrDefault(s => s.State is "WAITING_FOR_REVIEW" or "IN_REVIEW"
            or "UNRESOLVED_ISSUES" or "CANCELING" or "COMPLETING");
        if (live != null)
        {
            // Only the submission's first version string is used; it is null when the submission
            // lists none.
            var name = live.Versions.FirstOrDefault();
            var named = name == null ? null
                : versions.FirstOrDefault(v => v.VersionString == name);
            // A version that is already approved, live or rejected is described by its own state.
            if (named != null && Tone(named.State) is StatusTone.Good or StatusTone.Bad)
                return Describe(named);
            // The title names the version only when the submission names one. For example, a live
            // IN_REVIEW submission for 2.1, whose version is PREPARE_FOR_SUBMISSION (Neutral),
            // gives "Version 2.1: In Review" with Busy tone.
            return new StatusLine(
                name == null ? StateName(live.State) : "Version " + name + ": " + StateName(live.State),
                Explain(live.State), Tone(live.State));
        }
        // A version with no CreatedDate sorts as the oldest. Because OrderByDescending is stable,
        // versions with equal dates resolve to the earlier one in the list.
        return versions.Count == 0 ? Current(versions, [])
            : Describe(versions.OrderByDescending(v => v.CreatedDate ?? DateTimeOffset.MinValue).First());
    }

    /// <summary>
    /// Shared by both branches of Current, so a version reads the same whether it is reached
    /// through a submission or by date.
    /// </summary>
    private static StatusLine Describe(AscVersionDto v) => new(
        "Version " + v.VersionString + ": " + StateName(v.State), Explain(v.State), Tone(v.State));

    /// <summary>
    /// The order of checks decides overlaps: an expired build reports Expired even if processing
    /// failed. Any processing state other than VALID, FAILED or INVALID, null included, counts as
    /// still Processing.
    /// </summary>
    public static BuildStage Stage(AscBuildDto b)
    {
        if (b.Expired) return BuildStage.Expired;
        if (b.ProcessingState is "FAILED" or "INVALID") return BuildStage.ProcessingFailed;
        if (b.ProcessingState != "VALID") return BuildStage.Processing;
        return NeedsCompliance(b) ? BuildStage.NeedsCompliance : BuildStage.Ready;
    }

    // Only a processed, unexpired build with no encryption answer and no declaration needs one.
    public static bool NeedsCompliance(AscBuildDto b) =>
        b.ProcessingState == "VALID" && !b.Expired &&
        (b.UsesNonExemptEncryption == null ? !b.HasEncryptionDeclaration : false);

    /// <summary>
    /// The last arm covers Ready. Its text depends only on whether the build belongs to any group,
    /// internal or external.
    /// </summary>
    public static StatusLine BuildStatus(AscBuildDto b) => Stage(b) switch
    {
        BuildStage.Processing => new StatusLine("Processing at Apple",
            "Apple is processing this build. It usually takes a few minutes.", StatusTone.Busy),
        BuildStage.ProcessingFailed => new StatusLine("Processing Failed",
            "Apple could not process this build. Archive a new one.", StatusTone.Bad),
        BuildStage.Expired => new StatusLine("Expired",
            "TestFlight builds expire after 90 days. Archive a new one.", StatusTone.Neutral),
        BuildStage.NeedsCompliance => new StatusLine("Needs Export Compliance",
            "Answer the encryption question so testers can install this build.", StatusTone.Attention),
        _ => new StatusLine("Ready to Test", b.GroupIds.Count == 0
                ? "Add it to a TestFlight group so testers can install it."
                : "Available to the groups it belongs to.", StatusTone.Good),
    };

    /// <summary>
    /// A null or unrecognised state reads as Not Submitted, which matches CanSubmitBetaReview
    /// allowing a submission only when the state is null.
    /// </summary>
    public static string BetaReviewName(string? state) => state switch
    {
        "WAITING_FOR_REVIEW" => "Beta Review: Waiting",
        "IN_REVIEW" => "Beta Review: In Review",
        "APPROVED" => "Beta Review: Approved",
        "REJECTED" => "Beta Review: Rejected",
        _ => "Beta Review: Not Submitted",
    };

    /// <summary>
    /// Uses the same four states as BetaReviewName; anything else, null included, is Neutral.
    /// </summary>
    public static StatusTone BetaReviewTone(string? state) => state switch
    {
        "APPROVED" => StatusTone.Good,
        "REJECTED" => StatusTone.Bad,
        "WAITING_FOR_REVIEW" or "IN_REVIEW" => StatusTone.Busy,
        _ => StatusTone.Neutral,
    };

    // External groups only: internal testers never see a beta review.
    public static bool CanSubmitBetaReview(AscBuildDto b, IReadOnlyList<AscBetaGroupDto> groups) =>
        Stage(b) == BuildStage.Ready && b.BetaReviewState == null &&
        groups.Any(g => !g.IsInternal && b.GroupIds.Contains(g.Id));

    /// <summary>
    /// Returns the error to show, or null when the answer is acceptable. The description is
    /// required only when encryption is used, and whitespace alone counts as missing.
    /// </summary>
    public static string? ValidateEncryption(bool uses, string? description) =>
        uses && string.IsNullOrWhiteSpace(description) ? "Describe how the app uses encryption." : null;

    /// <summary>
    /// The app id is escaped, so any reserved characters in it stay inside one path segment.
    /// </summary>
    public static string AppStoreConnectUrl(string appId) =>
        "https://appstoreconnect.apple.com/apps/" + Uri.EscapeDataString(appId) + "/distribution";

    /// <summary>
    /// Escapes the app id the same way as AppStoreConnectUrl and differs only in the final path.
    /// </summary>
    public static string TestFlightUrl(string appId) =>
        "https://appstoreconnect.apple.com/apps/" + Uri.EscapeDataString(appId) + "/testflight/ios";

    // What changed since the last refresh, for a header line. Null until a version moves.
    public static string? Change(IReadOnlyList<AscVersionDto> before, IReadOnlyList<AscVersionDto> after)
    {
        // Walks the new list in order and reports only the first version whose state changed.
        // Versions that appear or disappear between refreshes are not reported.
        foreach (var v in after)
        {
            // Versions are matched by Id, not by version string, so a renamed version still
            // compares against its earlier state.
            var was = before.FirstOrDefault(b => b.Id == v.Id);
            if (was != null && was.State != v.State)
                return $"Version {v.VersionString} is now {StateName(v.State)}.";
        }
        return null;
    }

    /// <summary>
    /// Splits on underscores, drops empty pieces and capitalises each word. For example,
    /// "NOT_YET_KNOWN" becomes "Not Yet Known", and "A__B" becomes "A B".
    /// </summary>
    private static string Title(string s) => string.Join(' ', s.Split('_', StringSplitOptions.RemoveEmptyEntries)
        .Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
}

/// <summary>
/// Good and Bad double as the settled tones that Current uses to let a version's own state replace
/// a live submission's.
/// </summary>
public enum StatusTone { Good, Bad, Attention, Busy, Neutral }

/// <summary>Where a TestFlight build is on its way to testers.</summary>
public enum BuildStage { Expired, ProcessingFailed, Processing, NeedsCompliance, Ready }
