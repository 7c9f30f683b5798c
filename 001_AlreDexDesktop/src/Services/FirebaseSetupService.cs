using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlreDex.Desktop.Services;

public sealed record FirebaseSetupResult(string DatabaseUrl, FirebaseRulesOutcome Rules, string CurrentRules);

public sealed class FirebaseSetupException : Exception
{
    public string Code { get; }

    /// <summary>
    /// When no detail is given, the message falls back to the code, so Message is never empty for a
    /// non-empty code.
    /// </summary>
    public FirebaseSetupException(string code, string detail = "") : base(string.IsNullOrEmpty(detail) ? code : detail)
    {
        Code = code;
    }
}
