using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlreDex.Desktop.Services;

public sealed record FirebaseSetupResult(string DatabaseUrl, FirebaseRulesOutcome Rules, string CurrentRules)
{
    /// <summary>The line the setup window shows under its buttons.</summary>
    public string Message { get; init; } = "";
    public bool Success { get; init; } = true;

    public static FirebaseSetupResult Failed(string message) =>
        new("", FirebaseRulesOutcome.NeedsManualStep, "") { Message = message, Success = false };
}

/// <summary>Settings read at Firebase setup time.</summary>
public static class ScoreboardSettings
{
    /// <summary>This build uploads no match history.</summary>
    public static bool HistoryUploadEnabled => false;
}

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
