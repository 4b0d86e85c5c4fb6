/*
 * Saves a repository connection through injected stores, then clones the repository into the
 * chosen folder, or pulls into it if a valid repository is already there. SyncNow is the only path
 * that runs git. It loads config and credentials, builds a token credentials handler or a
 * temporary SSH environment, and calls Clone or Pull, which both end in ReadStatus. The resulting
 * commit, branch and time, or the error message, are saved back to the state store. Connect must
 * run first, since SyncNow throws when config or credentials are missing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;

namespace Velroria.RepoSync;

/// <summary>
/// Clones, syncs from, and disconnects a repository. Uses the folder the user picked as
/// the base path and stays independent from the WinUI runtime: the app shells supply a
/// credential store and a state store.
/// </summary>
public sealed class GitRepoSyncService
{
    private readonly IRepoSyncCredentialStore _credentialStore;
    private readonly IRepoSyncStateStore _stateStore;
    /// <summary>
    /// Serializes SyncNow on this instance, because the SSH setup changes process-wide environment
    /// variables and two syncs would write the same folder.
    /// </summary>
    private readonly object _syncLock = new();

    public GitRepoSyncService(IRepoSyncCredentialStore credentialStore, IRepoSyncStateStore stateStore)
    {
        _credentialStore = credentialStore;
        _stateStore = stateStore;
    }

    public RepoSyncState GetState() => _stateStore.Load();

    public void Connect(string repositoryUrl, RepoSyncCredentials credentials, string localFolderPath, string? branch = null)
    {
        _credentialStore.Save(credentials);
        var state = _stateStore.Load();
        // Replaces only Config and keeps the existing Status, so reconnecting leaves the last sync
        // result in place until the next SyncNow.
        _stateStore.Save(state with { Config = new RepoSyncConfig(repositoryUrl, localFolderPath, branch) });
    }

    public void Disconnect()
    {
        _credentialStore.Delete();
        // Resets both stores; the local folder and its files stay on disk.
        _stateStore.Save(RepoSyncState.Empty);
    }

    /// <summary>
    /// Clones the repository when the local folder is not a repository yet, otherwise
    /// pulls the latest changes.
    /// </summary>
    public RepoSyncStatus SyncNow()
    {
        lock (_syncLock)
        {
            var state = _stateStore.Load();
            var config = state.Config ?? throw new RepoSyncException("No repository is connected yet.");
            var credentials = _credentialStore.Load()
                ?? throw new RepoSyncException("No repository credentials are stored.");

            // The using declaration disposes the SSH environment when the lock block ends, after
            // Clone or Pull has returned or thrown. That restores the previous variables and
            // deletes the temporary key folder; a null value is skipped.
            using var sshEnvironment = credentials.Method == RepoAuthMethod.SshKey
                ? SshEnvironment.Prepare(credentials)
                : null;
            // Only token credentials get a handler. For SSH the handler stays null, and
            // authentication is left to the environment prepared above.
            CredentialsHandler? credentialsHandler = credentials.Method == RepoAuthMethod.PersonalAccessToken
                ? BuildPatCredentialsHandler(credentials)
                : null;

            try
            {
                // A missing folder or one that is not a repository is cloned; an existing
                // repository is pulled.
                var status = Repository.IsValid(config.LocalFolderPath)
                    ? Pull(config, credentialsHandler)
                    : Clone(config, credentialsHandler);
                _stateStore.Save(state with { Status = status });
                return status;
            }
            catch (Exception ex)
            {
                var message = DescribeError(ex);
                // On failure only LastError changes, so the previous commit, branch and time stay
                // recorded; the exception is rethrown wrapped with the same message.
                _stateStore.Save(state with { Status = state.Status with { LastError = message } });
                throw new RepoSyncException(message, ex);
            }
        }
    }

    private static RepoSyncStatus Clone(RepoSyncConfig config, CredentialsHandler? credentialsHandler)
    {
        // A null Branch leaves the clone on the remote's default branch.
        var options = new CloneOptions { BranchName = config.Branch };
        if (credentialsHandler is not null)
        {
            options.FetchOptions.CredentialsProvider = credentialsHandler;
        }

        // Trailing separators are trimmed so GetDirectoryName returns the real parent:
        // C:\Repos\notes\ becomes C:\Repos\notes and yields C:\Repos, which is created before
        // cloning.
        var parent = Path.GetDirectoryName(config.LocalFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        Repository.Clone(config.RepositoryUrl, config.LocalFolderPath, options);
        // Reopens the new clone to read its HEAD.
        using var repo = new Repository(config.LocalFolderPath);
        return ReadStatus(repo);
    }

    private static RepoSyncStatus Pull(RepoSyncConfig config, CredentialsHandler? credentialsHandler)
    {
        using var repo = new Repository(config.LocalFolderPath);
        var fetchOptions = new FetchOptions();
        if (credentialsHandler is not null)
        {
            fetchOptions.CredentialsProvider = credentialsHandler;
        }

        var pullOptions = new PullOptions { FetchOptions = fetchOptions };
        // Pull needs a signature for any merge commit it creates; the name and address are fixed
        // and the time is local.
        var signature = new Signature("Velroria", "sync@repo-sync.example", DateTimeOffset.Now);
        // Conflicts become an error so that SyncNow records LastError. Other outcomes, such as up
        // to date or fast-forward, go on to read the new HEAD.
        if (Commands.Pull(repo, signature, pullOptions).Status == MergeStatus.Conflicts)
        {
            throw new RepoSyncException("The pull ended in merge conflicts. Resolve them in the local folder, then sync again.");
        }

        return ReadStatus(repo);
    }

    private static RepoSyncStatus ReadStatus(Repository repo)
    {
        // Tip is null in a repository with no commits, and the SHA is then recorded as null.
        var tip = repo.Head.Tip;
        return new RepoSyncStatus(
            LastSyncedCommitSha: tip?.Sha,
            LastSyncedBranch: repo.Head.FriendlyName,
            LastSyncedAt: DateTimeOffset.Now,
            LastError: null);
    }

    private static CredentialsHandler BuildPatCredentialsHandler(RepoSyncCredentials credentials)
    {
        var token = credentials.PersonalAccessToken;
        if (string.IsNullOrEmpty(token))
        {
            throw new RepoSyncException("No personal access token is stored.");
        }

        // Returns the same username and token for every credential request, ignoring the URL and
        // credential types passed in.
        return (_, _, _) => new UsernamePasswordCredentials
        {
            Username = "x-access-token",
            Password = token,
        };
    }

    /// <summary>
    /// Git library failures get a prefix in the saved LastError; other exceptions, including
    /// RepoSyncException, keep their message unchanged.
    /// </summary>
    private static string DescribeError(Exception ex) => ex switch
    {
        LibGit2SharpException => $"Git operation failed: {ex.Message}",
        _ => ex.Message,
    };

    /// <summary>
    /// Routes git over SSH at the supplied key (and optional passphrase) by writing a
    /// temporary key file and pointing GIT_SSH_COMMAND at it.
    /// </summary>
    private sealed class SshEnvironment : IDisposable
    {
        private readonly string _directory;
        /// <summary>
        /// Values of the three variables before Prepare changed them. Dispose writes them back, and
        /// a null value removes a variable that was unset before.
        /// </summary>
        private readonly string? _previousGitSshCommand;
        private readonly string? _previousAskPass;
        private readonly string? _previousAskPassRequire;

        private SshEnvironment(string directory, string? previousGitSshCommand, string? previousAskPass,
            string? previousAskPassRequire)
        {
            _directory = directory;
            _previousGitSshCommand = previousGitSshCommand;
            _previousAskPass = previousAskPass;
            _previousAskPassRequire = previousAskPassRequire;
        }

        public static SshEnvironment Prepare(RepoSyncCredentials credentials)
        {
            if (string.IsNullOrEmpty(credentials.SshPrivateKeyPem))
            {
                throw new RepoSyncException("No SSH private key is stored.");
            }

            // A new GUID-named folder under the temp path keeps each sync's key files apart.
            var directory = Path.Combine(Path.GetTempPath(), $"velroria-repo-sync-{Guid.NewGuid():N}");
            Directory.CreateDirectory(directory);

            var keyPath = Path.Combine(directory, "id_velroria");
            File.WriteAllText(keyPath, credentials.SshPrivateKeyPem);
            RestrictToCurrentUser(keyPath);

            if (!string.IsNullOrEmpty(credentials.SshPublicKey))
            {
                File.WriteAllText(keyPath + ".pub", credentials.SshPublicKey);
            }

            var previousGitSshCommand = Environment.GetEnvironmentVariable("GIT_SSH_COMMAND");
            var previousAskPass = Environment.GetEnvironmentVariable("SSH_ASKPASS");
            var previousAskPassRequire = Environment.GetEnvironmentVariable("SSH_ASKPASS_REQUIRE");

            // BatchMode is yes only when there is no passphrase, so ssh fails instead of
            // prompting. The accept-new option trusts an unknown host on first contact.
            Environment.SetEnvironmentVariable(
                "GIT_SSH_COMMAND",
                $"ssh -i \"{keyPath}\" -o IdentitiesOnly=yes -o StrictHostKeyChecking=accept-new -o BatchMode={(string.IsNullOrEmpty(credentials.SshPassphrase) ? "yes" : "no")}");

            // The passphrase goes into a batch file that echoes it, and force makes ssh call that
            // helper even without a terminal.
            if (!string.IsNullOrEmpty(credentials.SshPassphrase))
            {
                var askPassPath = Path.Combine(directory, "askpass.cmd");
                const string EchoPrefix = "@echo off\r\necho ";
                File.WriteAllText(askPassPath, EchoPrefix + EscapeForBatchEcho(credentials.SshPassphrase) + "\r\n");
                Environment.SetEnvironmentVariable("SSH_ASKPASS", askPassPath);
                Environment.SetEnvironmentVariable("SSH_ASKPASS_REQUIRE", "force");
            }

            return new SshEnvironment(directory, previousGitSshCommand, previousAskPass, previousAskPassRequire);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GIT_SSH_COMMAND", _previousGitSshCommand);
            Environment.SetEnvironmentVariable("SSH_ASKPASS", _previousAskPass);
            Environment.SetEnvironmentVariable("SSH_ASKPASS_REQUIRE", _previousAskPassRequire);

            // Variables are restored first. A folder that cannot be deleted because of an
            // IOException is left behind and does not fail the sync.
            try
            {
                if (Directory.Exists(_directory))
                {
                    Directory.Delete(_directory, recursive: true);
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Escapes text for a cmd echo line by doubling % and putting a caret before the listed
        /// metacharacters; for example a&amp;b%c becomes a^&amp;b%%c.
        /// </summary>
        private static string EscapeForBatchEcho(string value)
        {
            var builder = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '%':
                        builder.Append("%%");
                        break;
                    case '^':
                    case '&':
                    case '|':
                    case '<':
                    case '>':
                    case '(':
                    case ')':
                    case '"':
                        builder.Append('^').Append(ch);
                        break;
                    default:
                        builder.Append(ch);
                        break;
                }
            }

            return builder.ToString();
        }

        private static void RestrictToCurrentUser(string path)
        {
            var info = new FileInfo(path);
            var security = new FileSecurity();
            // Protecting the rule set drops inherited entries, leaving only the single
            // full-control rule for the current user.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new FileSystemAccessRule(
                WindowsIdentity.GetCurrent().User!,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            info.SetAccessControl(security);
        }
    }
}
