/*
 * Checks that the function-surface grapher is driven by files dropped into folders. The upload lab
 * imports the newest text or JSON equation file, and the scanner reads an equation from an image
 * through a vision chat service. Both tests share one grapher and check its mesh by comparing each
 * vertex height with the expected function. Messages from the event bus, collected by the fixture,
 * show whether a file was applied, refused or queued.
 */
using System;
using System.IO;
using System.Threading;
using MineMex.Servers;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class MathLabWorkspaceTests : SceneFixture
{
    private readonly FunctionSurfaceGrapher grapher;

    public MathLabWorkspaceTests()
    {
        // This clears any vision endpoint set on the machine, so the second test's first scan has
        // no endpoint and is queued.
        Environment.SetEnvironmentVariable("MINEMEX_LLM_VISION_ENDPOINT", null);
        // The bus is reset and its messages go into the list that the asserts search.
        ListenToEventBus();
        grapher = new GameObject("FunctionSurface").AddComponent<FunctionSurfaceGrapher>();
        // A resolution of 12 gives the 12 x 12 = 144 vertices that AssertSurfaceIs expects.
        grapher.resolution = 12;
    }

    /// <summary>
    /// The mesh's x and z are the function inputs and y is the value times verticalScale, so f
    /// receives (v.x, v.z).
    /// </summary>
    private void AssertSurfaceIs(Func<float, float, float> f)
    {
        Mesh mesh = grapher.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(12 * 12, mesh.vertexCount);
        Assert.All(mesh.vertices, v => Assert.Equal(f(v.x, v.z) * grapher.verticalScale, v.y, 3));
    }

    [Fact]
    public void UploadLabGraphsTheNewestFunctionFileAndRefusesAMalformedOne()
    {
        GraphFunctionUploadLab lab = new GameObject("GraphWorkspace").AddComponent<GraphFunctionUploadLab>();
        lab.grapher = grapher;
        Host.Step();
        string folder = lab.EnsureAndGetUploadFolderPath();
        File.WriteAllText(Path.Combine(folder, "older.txt"), "z = x + y");
        // older.txt is backdated five minutes so that saddle.json, written just after it, is the
        // newest file and the one imported.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "older.txt"), DateTime.UtcNow.AddMinutes(-5));
        File.WriteAllText(Path.Combine(folder, "saddle.json"), "{\"expression\": \"z = x^2 - 2*y\"}");

        lab.ImportLatestFunctionFile(false, true);
        Assert.Equal(GraphFunctionType.CustomEquation, grapher.functionType);
        // The stored expression is normalized: the "z =" prefix and the spaces are gone.
        Assert.Equal("x^2-2*y", grapher.customExpression);
        AssertSurfaceIs((x, y) => x * x - 2f * y);

        File.WriteAllText(Path.Combine(folder, "broken.txt"), "z = sin(x + ");
        // broken.txt is dated a minute ahead so it is surely the newest file.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "broken.txt"), DateTime.UtcNow.AddMinutes(1));
        lab.ImportLatestFunctionFile(false, true);
        Assert.Contains(messages, m => m.Contains("broken.txt was not applied"));
        // A refused file leaves the previous expression and mesh in place.
        Assert.Equal("x^2-2*y", grapher.customExpression);
        AssertSurfaceIs((x, y) => x * x - 2f * y);
    }

    [Fact]
    public void ScannerQueuesAScanWithoutEndpointAndGraphsWhatTheChatServiceReadsOnRetry()
    {
        using StandInServer server = StandInServer.Start(0, new StandInServerOptions { VisionAnswer = "The equation is:\n$z = \\sin(x) \\cdot y$" });
        GraphEquationScanner scanner = new GameObject("GraphWorkspace").AddComponent<GraphEquationScanner>();
        scanner.grapher = grapher;
        scanner.providerMode = EquationScanProviderMode.LlmVision;
        Host.Step();
        File.WriteAllBytes(Path.Combine(scanner.EnsureAndGetScanFolderPath(), "equation.png"), new Texture2D(8, 4).EncodeToPNG());

        scanner.ScanLatestImage();
        Host.Frames(2);
        Assert.Contains(messages, m => m.Contains("equation.png queued for retry (1 queued)") && m.Contains("no LLM vision endpoint"));
        // The queued scan leaves the grapher on its SineCosine type.
        Assert.Equal(GraphFunctionType.SineCosine, grapher.functionType);

        scanner.ConfigureLlmVision(server.BaseUrl + "v1", "vision-test", false);
        // gone.png is never written, so it is queued as an unreadable image, bringing the queue to
        // two.
        scanner.ScanImageFile(Path.Combine(scanner.EnsureAndGetScanFolderPath(), "gone.png"));
        Host.Frames(2);
        Assert.Contains(messages, m => m.Contains("gone.png queued for retry (2 queued)") && m.Contains("unreadable image"));
        // The answer arrives on another thread, so the loop steps frames, up to 400 of them 5 ms
        // apart, until the grapher switches to CustomEquation.
        scanner.RetryQueuedScansNow(true);
        for (int i = 0; i < 400 && grapher.functionType != GraphFunctionType.CustomEquation; i++)
        {
            Host.Step();
            Thread.Sleep(5);
        }

        // The LaTeX answer "$z = \sin(x) \cdot y$" is reduced to sin(x)*y. The success message
        // names equation.png, the one queued image that could be read.
        Assert.Equal("sin(x)*y", grapher.customExpression);
        AssertSurfaceIs((x, y) => Mathf.Sin(x) * y);
        Assert.Contains(messages, m => m.Contains("Equation scanned from equation.png: z=sin(x)*y"));
    }
}
