namespace Velroria.Client;

/// <summary>What a new password needs, checked before it is sent: the sign-in dialog and the
/// change-password dialog both show the rule as "at least 8 characters, with uppercase and
/// lowercase letters, a number and a special character".</summary>
public static class PasswordRules
{
    public static bool IsStrong(string password) =>
        password.Length >= 8
        && password.Any(char.IsUpper)
        && password.Any(char.IsLower)
        && password.Any(char.IsDigit)
        && password.Any(c => !char.IsLetterOrDigit(c));
}
