namespace Velroria.Client;

/// <summary>
/// Small pure helpers for billing links: the Stripe Customer Portal page to open (validated) and the
/// matching button labels.
/// </summary>
public static class BillingPortal
{
    /// <summary>
    /// These are constants, so callers in other assemblies compile the values in and must be
    /// rebuilt when a label changes.
    /// </summary>
    public const string RenewButton = "Renew";
    public const string PaymentButton = "Update Payment Method";
    public const string CancelButton = "Cancel Subscription";

    /// <summary>
    /// The URL to open — only when it's an https link on a Stripe host (<c>stripe.com</c> or a
    /// subdomain) with no user info, so a link can't redirect us to a phishing page.
    /// Null when missing or off-origin.
    /// </summary>
    public static Uri? SafeUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && string.IsNullOrEmpty(uri.UserInfo)
           && (uri.Host.Equals("stripe.com", StringComparison.OrdinalIgnoreCase)
               || uri.Host.EndsWith(".stripe.com", StringComparison.OrdinalIgnoreCase))
           ? uri
           : null;
}

/// <summary>
/// A plan the user can pick, with its features and minutes.
/// </summary>
public sealed record PlanOption(string Key, string Name, string Price, string Summary,
                                IReadOnlyList<string> Features, string Minutes = "");
