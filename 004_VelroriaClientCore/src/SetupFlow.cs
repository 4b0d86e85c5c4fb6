/*
 * Maps a dashboard snapshot onto one account stage and the card to show for it, and numbers and
 * labels the pages of the API key wizard. Stage makes the only decision: Card and ShouldPoll both
 * work from its result, so a new stage needs handling in all three. The class is static and keeps
 * no state, so every result comes from the snapshot or step passed in.
 */
using Velroria.Contracts;

namespace Velroria.Client;

public static class SetupFlow
{
    /// <summary>
    /// Matches the range PageNumber returns: KeyOverview is page 1 and KeyConnect is page 4.
    /// </summary>
    public const int WizardPages = 4;

    public const string SupportEmail = "support@vendor.example";

    public const string TermsUrl = "https://www.vendor.example/terms-of-service";

    public const string PrivacyUrl = "https://www.vendor.example/privacy-policy";

    /// <summary>
    /// Appended to both the NeedsMembership and AwaitingApproval cards, so both show the same
    /// review wording and support contact.
    /// </summary>
    public const string ReviewNotice =
        "Membership requests are reviewed to ensure build capacity and service levels are maintained. " +
        "Your request will be reviewed within 24 hours. Your account will not incur any charges until " +
        "your request has been approved.\n\nIf you have questions about this review, contact " + SupportEmail + ".";

    public const string BuildRequirement =
        "Remote builds and the App Store Connect features require an approved membership and an App Store Connect API key.";

    public static AccountStage Stage(DashboardSnapshot s)
    {
        // Sign-in is checked before Status, so a signed-out snapshot is SignedOut whatever its
        // Status holds.
        if (!s.SignedIn) return AccountStage.SignedOut;
        switch (s.Status)
        {
            // A missing status gives Offline rather than any membership stage.
            case null: return AccountStage.Offline;
            case MemberStatus.New: return AccountStage.NeedsMembership;
            case MemberStatus.Pending: return AccountStage.AwaitingApproval;
            case MemberStatus.Rejected:
            case MemberStatus.Suspended:
            case MemberStatus.Cancelled: return AccountStage.NotActive;
        }
        // Reached only for a status not matched above. Payment comes before the key, so a member
        // missing both sees NeedsPayment first and NeedsKey after paying.
        if (s.PaymentRequired) return AccountStage.NeedsPayment;
        return s.HasApiKey ? AccountStage.Ready : AccountStage.NeedsKey;
    }

    // The one card that sits at the top of the Account section for the current stage.
    public static AccountCard Card(DashboardSnapshot s)
    {
        switch (Stage(s))
        {
            case AccountStage.SignedOut:
                return new AccountCard("Sign In to Get Started",
                    "Create an account or sign in. Projects and Git work without an account. " +
                    "Remote builds and the App Store Connect features require an approved membership and an " +
                    "App Store Connect API key.",
                    "Sign In / Create Account");
            // Shows Error when it has text and otherwise falls back to Message, so an empty error
            // string does not blank the card.
            case AccountStage.Offline:
                return new AccountCard("Cannot reach Velroria",
                    string.IsNullOrEmpty(s.Error) ? s.Message : s.Error, "Try Again");
            case AccountStage.NeedsMembership:
                return new AccountCard("Request Membership",
                    "A membership is required for remote builds and the App Store Connect features.\n\n" +
                    ReviewNotice, "Request Membership");
            case AccountStage.AwaitingApproval:
                // No action label here, and ShouldPoll keeps this stage polling until the status
                // changes.
                return new AccountCard("Membership Request Received",
                    "Your membership request has been received.\n\n" + ReviewNotice,
                    null);
            case AccountStage.NeedsPayment:
                return new AccountCard("Add Payment Details", s.Message, "Add Payment Details");
            case AccountStage.NeedsKey:
                return new AccountCard("Add Your App Store Connect API Key",
                    "Your membership has been approved. Velroria requires an App Store Connect API key to " +
                    "build your applications.",
                    "Add API Key");
            case AccountStage.NotActive:
                // Stage folds three statuses into NotActive, so Status is checked again here.
                // Rejected lands in the default arm, and only Suspended gets no action label.
                switch (s.Status)
                {
                    case MemberStatus.Suspended:
                        return new AccountCard("Membership Suspended", s.Message, null);
                    case MemberStatus.Cancelled:
                        return new AccountCard("Membership Cancelled", s.Message, "Request Membership Again");
                    default:
                        return new AccountCard("Membership Not Approved", s.Message, "Request Membership Again");
                }
            // Ready has no case above, so a ready account gets an empty card with no action label.
            default:
                return new AccountCard("", "", null);
        }
    }

    /// <summary>
    /// Only Offline and AwaitingApproval return true; a snapshot that maps to any other stage gives
    /// false.
    /// </summary>
    public static bool ShouldPoll(AccountStage stage) =>
        stage == AccountStage.Offline || stage == AccountStage.AwaitingApproval;

    /// <summary>
    /// Every step other than Account is one of the wizard pages.
    /// </summary>
    public static bool IsKeyStep(SetupStep s) => s != SetupStep.Account;

    /// <summary>
    /// One-based page within the wizard, from 1 to WizardPages; Account is not a page and yields 0.
    /// </summary>
    public static int PageNumber(SetupStep s) => s switch
    {
        SetupStep.KeyOverview => 1,
        SetupStep.KeyIds => 2,
        SetupStep.KeyPrivate => 3,
        SetupStep.KeyConnect => 4,
        _ => 0,
    };

    /// <summary>
    /// Account yields an empty label, matching its page number of 0.
    /// </summary>
    public static string Label(SetupStep s) => s switch
    {
        SetupStep.KeyOverview => "App Store Connect API Key",
        SetupStep.KeyIds => "Issuer ID and Key ID",
        SetupStep.KeyPrivate => "Private Key",
        SetupStep.KeyConnect => "Connect",
        _ => "",
    };
}

/// <summary>Where an account stands on the way to its first build.</summary>
public enum AccountStage { SignedOut, Offline, NeedsMembership, AwaitingApproval, NotActive, NeedsPayment, NeedsKey, Ready }

/// <summary>A step of the setup: the account, then the four pages of the API key wizard.</summary>
public enum SetupStep { Account, KeyOverview, KeyIds, KeyPrivate, KeyConnect }
