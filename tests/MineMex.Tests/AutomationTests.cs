using System;
using Xunit;

public class AutomationTests : SceneFixture
{
    public AutomationTests()
    {
        ClearAiKeys();
    }

    [Fact]
    public void AiPlannerKeyComesFromTheTypedKeyThenTheEnvironmentAndLogsMasked()
    {
        Assert.False(SelbeDexAiKeyResolver.TryResolveApiKey(out string key, out string source, null, "saved app preference"));

        Environment.SetEnvironmentVariable("OPENROUTER_API_KEY", " sk-or-environment-4321 ");
        // The typed key wins over the environment variable, and both lose their surrounding
        // spaces.
        Assert.True(SelbeDexAiKeyResolver.TryResolveApiKey(out key, out source, "  sk-typed-1234 ", "typed key"));
        Assert.Equal(("sk-typed-1234", "typed key"), (key, source));
        Assert.True(SelbeDexAiKeyResolver.TryResolveApiKey(out key, out source, null, "saved app preference"));
        Assert.Equal(("sk-or-environment-4321", "environment variable OPENROUTER_API_KEY"), (key, source));

        // The 22-character key keeps only its last four: 18 mask characters, then 4321. An
        // 8-character secret is masked whole.
        Assert.Equal(new string('*', 18) + "4321", SelbeDexAiKeyResolver.MaskSecret(key, '*'));
        Assert.Equal("########", SelbeDexAiKeyResolver.MaskSecret("12345678", '#'));
    }
}
