/*
 * Maps a repository's git access state to the wording, tone, buttons and build permission of one
 * card. From switches on the status; within NeedsAccess and the fallback case, the card also
 * depends on whether an install link exists or the repository is on GitHub. Building is blocked
 * only when access is needed.
 */
using Velroria.Contracts;

namespace Velroria.Client;

/// The top card on the Build tab, for a given state of access. Pure mapping, so the
/// wording is testable in one place.
public sealed record GitAccessCard(
    string Title, string? Text, CardTone Tone,
    bool ShowConnect, bool ShowCheck, bool BuildAllowed, string TokenLinkText)
{
    public static GitAccessCard From(GitAccessDto d, bool waitingForGitHub = false)
    {
        switch (d.Status)
        {
            case GitAccessStatus.Connected:
                return new GitAccessCard("Connected to GitHub", "", CardTone.Good,
                    ShowConnect: false, ShowCheck: false, BuildAllowed: true, TokenLinkText: "");
            case GitAccessStatus.Public:
                return new GitAccessCard("Public repository", "", CardTone.Good,
                    false, false, true, "");
            case GitAccessStatus.TokenOnFile:
                // Connect is offered only for GitHub repositories with an install link, so a token
                // user can switch over.
                return new GitAccessCard("Using your access token", "", CardTone.Good,
                    ShowConnect: d.IsGitHub && d.InstallUrl != null, ShowCheck: false,
                    BuildAllowed: true, TokenLinkText: "Change access token");
            case GitAccessStatus.NeedsAccess:
                // With an install link, access can be granted on GitHub; while waitingForGitHub,
                // fixed waiting text replaces d.Message and the check button appears.
                if (d.InstallUrl != null)
                    return new GitAccessCard("Permission needed",
                        waitingForGitHub
                            ? "Waiting for you to finish on GitHub. This updates when the installation is complete. If your organisation requires approval, an owner must approve the request first."
                            : d.Message,
                        CardTone.Attention, ShowConnect: true, ShowCheck: waitingForGitHub,
                        BuildAllowed: false, TokenLinkText: "Use an access token instead");
                // Without an install link, adding a token is the only way forward offered.
                return new GitAccessCard("Access token needed", d.Message, CardTone.Attention,
                    ShowConnect: false, ShowCheck: false, BuildAllowed: false,
                    TokenLinkText: "Add access token");
            // Any status not handled above lands here and still allows a build. Non-GitHub
            // repositories show the server's message; GitHub ones show fixed text.
            default:
                if (!d.IsGitHub)
                    return new GitAccessCard("Access not checked", d.Message, CardTone.Neutral,
                        ShowConnect: false, ShowCheck: false, BuildAllowed: true,
                        TokenLinkText: "Add access token");
                return new GitAccessCard("Access not checked",
                    "Access to this repository could not be checked right now. You can still run a build.",
                    CardTone.Neutral, ShowConnect: false, ShowCheck: false, BuildAllowed: true,
                    TokenLinkText: "Use an access token instead");
        }
    }
}

public enum CardTone { Good, Attention, Neutral }
