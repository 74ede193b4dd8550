/*
 * Resolves the AI planner's API key and masks secrets for log output. A non-blank explicit key
 * wins and is reported under its source label. Otherwise the three environment variables are read
 * in array order, and the first non-blank one is used, trimmed. With none, both outputs are empty
 * and the result is false.
 */
using System;

/// <summary>Finds the AI planner's API key: the typed key first, then the environment.</summary>
public static class SelbeDexAiKeyResolver
{
    private static readonly string[] EnvironmentVariableNames = { "SELBEDEX_AI_API_KEY", "OPENROUTER_API_KEY", "OPENAI_API_KEY" };

    public static bool TryResolveApiKey(out string apiKey, out string source, string explicitKey = null, string explicitKeySourceLabel = "typed key")
    {
        if (!string.IsNullOrWhiteSpace(explicitKey))
        {
            apiKey = explicitKey.Trim();
            source = string.IsNullOrWhiteSpace(explicitKeySourceLabel) ? "typed key" : explicitKeySourceLabel;
            return true;
        }

        for (int i = 0; i < EnvironmentVariableNames.Length; i++)
        {
            string value = Environment.GetEnvironmentVariable(EnvironmentVariableNames[i]);
            if (!string.IsNullOrWhiteSpace(value))
            {
                apiKey = value.Trim();
                source = "environment variable " + EnvironmentVariableNames[i];
                return true;
            }
        }

        apiKey = string.Empty;
        source = string.Empty;
        return false;
    }

    /// <summary>Masks a secret for logs, keeping only its last four characters when it is long enough.</summary>
    public static string MaskSecret(string secret, char maskCharacter = '*')
    {
        if (string.IsNullOrEmpty(secret))
        {
            return string.Empty;
        }

        // Only secrets longer than 12 characters keep a tail: a 16-character secret becomes 12
        // mask characters followed by its last four, while a 12-character one is masked whole.
        int visible = secret.Length > 12 ? 4 : 0;
        return new string(maskCharacter, secret.Length - visible) + secret.Substring(secret.Length - visible);
    }
}
