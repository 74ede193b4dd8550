using System.Collections.Generic;
using System.IO;
using MineMex;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class EngineCoreTests : SceneFixture
{
    [Fact]
    public void OverlayLayersToggleAndSkipALayerDestroyedAtTheEndOfTheFrame()
    {
        List<string> log = new List<string>();
        Application.logMessageReceived += (message, stack, type) => log.Add(message);
        OverlayManager overlays = new GameObject("Overlays").AddComponent<OverlayManager>();
        GameObject rings = new GameObject("ProjectionRings");
        GameObject slices = new GameObject("SlicePlanes");
        overlays.RegisterOverlay(rings);
        overlays.RegisterOverlay(slices);
        // Registering rings twice keeps one entry, so turning the overlays off logs one line for
        // each of the two layers.
        overlays.RegisterOverlay(rings);

        overlays.SetOverlayActive(false);
        Assert.False(overlays.IsOverlayActive());
        Assert.Equal(2, log.Count);

        // Destroy takes effect at the end of the frame, so slices still compares non-null until
        // the host steps.
        UnityEngine.Object.Destroy(slices);
        Assert.True(slices != null);
        Host.Step();
        Assert.True(slices == null);

        log.Clear();
        // Only the surviving layer is enabled and logged; the destroyed one is skipped.
        overlays.SetOverlayActive(true);
        Assert.True(overlays.IsOverlayActive());
        Assert.Equal(new[] { "OverlayManager: Enabled overlay: ProjectionRings" }, log);
    }

    [Fact]
    public void UiConsumedInputHoldsForTheFrameThatConsumedIt()
    {
        Host.Frames(3);
        UiInputGate.ConsumeCurrentFrame();
        Assert.True(UiInputGate.WasConsumedThisFrame);
        Host.Step();
        Assert.False(UiInputGate.WasConsumedThisFrame);
    }

    [Fact]
    public void ReleaseManifestParsesIntoTheUpdateResponse()
    {
        // The unknown extra key is ignored and the quest entry leaves most fields out. 5000000000
        // exceeds int range, so sizeBytes must hold a long.
        string manifest = "{\"success\":true,\"latestVersion\":\"1.4.2\",\"extra\":{\"a\":[1,2]},\"platforms\":[" +
            "{\"id\":\"linux\",\"available\":true,\"sizeBytes\":5000000000,\"downloadUrl\":\"http://127.0.0.1:8080/m.zip\"}," +
            "{\"id\":\"quest\",\"available\":false}]}";

        SelbeDexLatestReleaseResponse response = JsonUtility.FromJson<SelbeDexLatestReleaseResponse>(manifest);

        Assert.True(response.success);
        Assert.Equal("1.4.2", response.latestVersion);
        Assert.Equal(2, response.platforms.Length);
        Assert.Equal(5000000000L, response.platforms[0].sizeBytes);
        Assert.False(response.platforms[1].available);
        // Fields absent from the manifest are written back as empty strings, not dropped or null.
        string written = JsonUtility.ToJson(response);
        Assert.Contains("\"error\":\"\"", written);
        Assert.Contains("\"id\":\"quest\",\"title\":\"\"", written);
    }

    [Fact]
    public void ChallengeWinsAndBestDifficultyPersistAcrossARestart()
    {
        ProgressionUnlockService.RecordChallengeWin(ChallengeDifficulty.Hard, 1500f);
        ProgressionUnlockService.RecordChallengeWin(ChallengeDifficulty.Easy, 700f);
        // Reset stands for a restart. The wins and the best difficulty come back from the
        // PlayerPrefs file, and the best stays Hard after the later Easy win.
        Host.Reset();

        Assert.Equal(2, ProgressionUnlockService.GetTotalWins());
        Assert.Equal((int)ChallengeDifficulty.Hard, PlayerPrefs.GetInt("Progression.BestDifficulty"));
        Assert.True(File.Exists(Path.Combine(dataDir, "PlayerPrefs.txt")));

        ProgressionUnlockService.ResetForTests();
        Host.Reset();
        Assert.Equal(0, ProgressionUnlockService.GetTotalWins());
    }
}
