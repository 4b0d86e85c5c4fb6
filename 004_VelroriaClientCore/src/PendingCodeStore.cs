using System.Text.Json;

namespace Velroria.Client;

/// <summary>An emailed six-digit code not used yet: what it is for (<c>"confirm"</c> or
/// <c>"reset"</c>), where it went and when.</summary>
public sealed record PendingCode(string Purpose, string Email, DateTimeOffset SentAt);

/// <summary>
/// Remembers the last code the sign-in dialog sent, in <c>pending-code.json</c> under the home
/// directory, so closing the dialog while the email is on its way does not lose the code screen.
/// A code stays valid for 10 minutes; after that there is nothing to go back to.
/// </summary>
public sealed class PendingCodeStore(string homeDirectory)
{
    private static readonly TimeSpan Valid = TimeSpan.FromMinutes(10);

    private string PathOf => Path.Combine(homeDirectory, "pending-code.json");

    /// <summary>The code still waiting at <paramref name="now"/>, or null when none was sent or it
    /// has lapsed.</summary>
    public PendingCode? Current(DateTimeOffset now)
    {
        try
        {
            var pending = File.Exists(PathOf)
                ? JsonSerializer.Deserialize<PendingCode>(File.ReadAllText(PathOf))
                : null;
            return pending is not null && now - pending.SentAt < Valid ? pending : null;
        }
        // A file that cannot be read is no pending code: the dialog then simply opens on sign-in.
        catch (Exception e) when (e is JsonException or IOException) { return null; }
    }

    public void Remember(string purpose, string email, DateTimeOffset sentAt)
    {
        Directory.CreateDirectory(homeDirectory);
        File.WriteAllText(PathOf, JsonSerializer.Serialize(new PendingCode(purpose, email, sentAt)));
    }

    public void Clear()
    {
        if (File.Exists(PathOf))
            File.Delete(PathOf);
    }
}
