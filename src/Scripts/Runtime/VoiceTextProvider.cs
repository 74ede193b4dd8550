/// <summary>
/// Carries one polled result from a speech-to-text provider as partial text, final text and an
/// error, with nulls turned into empty strings so the Has checks only test for whitespace. The
/// factory returns the macOS speech provider when it reports itself available. Otherwise it returns
/// a provider that never listens, keeps that provider's name and last error, and polls empty
/// updates.
/// </summary>
public readonly struct VoiceTextProviderUpdate
{
    public readonly string partialText;
    public readonly string finalText;
    public readonly string error;

    public VoiceTextProviderUpdate(string partialText, string finalText, string error)
    {
        this.partialText = partialText ?? string.Empty;
        this.finalText = finalText ?? string.Empty;
        this.error = error ?? string.Empty;
    }

    public bool HasPartialText => !string.IsNullOrWhiteSpace(partialText);
    public bool HasFinalText => !string.IsNullOrWhiteSpace(finalText);
    public bool HasError => !string.IsNullOrWhiteSpace(error);
}

public static class VoiceTextProviderFactory
{
    /// <summary>
    /// Tries the macOS provider first. When it reports unavailable, its name and last error are
    /// passed on so callers still see why.
    /// </summary>
    public static IVoiceTextProvider CreateDefault()
    {
        MacOSAppleSpeechTextProvider appleSpeech = new MacOSAppleSpeechTextProvider();
        if (appleSpeech.IsAvailable)
        {
            return appleSpeech;
        }

        return new UnavailableVoiceTextProvider(appleSpeech.ProviderName, appleSpeech.LastError);
    }
}

public sealed class UnavailableVoiceTextProvider : IVoiceTextProvider
{
    private readonly string providerName;
    private readonly string reason;

    public UnavailableVoiceTextProvider(string providerName, string reason)
    {
        // A blank name or reason falls back to a fixed default, so ProviderName and LastError are
        // never blank.
        this.providerName = string.IsNullOrWhiteSpace(providerName) ? "Voice Input" : providerName;
        this.reason = string.IsNullOrWhiteSpace(reason) ? "Voice input is unavailable on this platform." : reason;
    }

    public string ProviderName => providerName;
    public bool IsAvailable => false;
    public bool IsListening => false;
    public string LastError => reason;

    public void StartListening()
    {
    }

    public void StopListening()
    {
    }

    public VoiceTextProviderUpdate Poll()
    {
        return new VoiceTextProviderUpdate(string.Empty, string.Empty, string.Empty);
    }

    public void Dispose()
    {
    }
}
