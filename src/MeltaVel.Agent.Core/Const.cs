/*
 * Holds shared settings read elsewhere: an update endpoint, two error-reporting keys, paths under
 * the current user's local application data folder, and one set of JSON serializer options.
 */
namespace MeltaVel.Agent.Core;

public static class Const
{
    public static readonly string UpdateUrl = "https://downloads.example/agent/updates";

    /// <summary>
    /// Built by string concatenation with backslashes, so the result is a Windows-style path inside
    /// the same subfolder as BelneBexLocalAppDataDir.
    /// </summary>
    public static readonly string AuthDllPath = Environment.GetFolderPath(
                                                    Environment.SpecialFolder.LocalApplicationData) + "\\N-Lan\\auth.dll";

    public static readonly string BelneBexLocalAppDataDir =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\N-Lan";

    public static readonly string SentryAgentDSN =
        "SENTRY_AGENT_DSN_PLACEHOLDER";

    public static readonly string SentryAgentApiDSN =
        "SENTRY_AGENT_API_DSN_PLACEHOLDER";

    public static readonly System.Text.Json.JsonSerializerOptions JsonSerializerSettings = new()
    {
        WriteIndented = true
    };
}
