/*
 * Checks that voice input degrades to clear errors without native speech. The default provider
 * reports itself unavailable with an error, and Windows dictation without a recognizer stops at
 * once. It reports its error on one poll only.
 */
using MineMex.Microsoft;
using Xunit;

public class VoiceInputTests
{
    [Fact]
    public void DefaultVoiceProviderReportsUnavailableWithoutNativeSpeech()
    {
        IVoiceTextProvider provider = VoiceTextProviderFactory.CreateDefault();

        Assert.False(provider.IsAvailable);
        Assert.False(provider.IsListening);
        Assert.Contains("Apple Speech", provider.ProviderName);
        Assert.False(string.IsNullOrWhiteSpace(provider.LastError));
        // Starting an unavailable provider must still yield no final text.
        provider.StartListening();
        Assert.False(provider.Poll().HasFinalText);
    }

    [Fact]
    public void WindowsDictationEndsWithErrorWhenNoRecognizerExists()
    {
        using (var provider = new WindowsDictationVoiceTextProvider())
        {
            provider.StartListening();

            Assert.False(provider.IsListening);
            VoiceTextProviderUpdate update = provider.Poll();
            Assert.True(update.HasError);
            Assert.StartsWith("Dictation ended:", update.error);
            Assert.False(update.HasFinalText);
            // The error is reported once; the next poll is empty.
            Assert.False(provider.Poll().HasError);
        }
    }
}
