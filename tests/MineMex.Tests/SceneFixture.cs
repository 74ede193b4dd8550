using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MineMex.Servers;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// Each test on a fresh stand-in world with a temporary MINEMEX_DATA_DIR; the log's messages and errors are kept.
public abstract class SceneFixture : IDisposable
{
    private static readonly string[] AiKeyVariables = { "SELBEDEX_AI_API_KEY", "OPENROUTER_API_KEY", "OPENAI_API_KEY" };
    protected readonly string dataDir = Path.Combine(Path.GetTempPath(), "minemex-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly List<string> messages = new List<string>();
    protected readonly List<string> errors = new List<string>();
    protected StandInServer server;
    private string[] savedAiKeys;
    private bool listensToEventBus;

    protected SceneFixture()
    {
        Environment.SetEnvironmentVariable("MINEMEX_DATA_DIR", dataDir);
        Host.Reset();
        UiInputGate.ConsumeCurrentFrame(); // frame 0, never run: no frame of an earlier test stays consumed
        Application.logMessageReceived += OnLog;
    }

    public virtual void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        Host.Reset();
        server?.Stop();
        if (listensToEventBus)
        {
            GameEventBus.ResetForTests();
        }

        for (int i = 0; savedAiKeys != null && i < AiKeyVariables.Length; i++)
        {
            Environment.SetEnvironmentVariable(AiKeyVariables[i], savedAiKeys[i]);
        }

        Environment.SetEnvironmentVariable(LicenseGateService.EnvVarActivationUrl, null);
        Environment.SetEnvironmentVariable("MINEMEX_DATA_DIR", null);
        if (Directory.Exists(dataDir))
        {
            Directory.Delete(dataDir, true);
        }
    }

    protected virtual void OnLog(string message, string stackTrace, LogType type)
    {
        messages.Add(message);
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
        {
            errors.Add(message + "\n" + stackTrace);
        }
    }

    // No AI key from the machine's environment during the test; Dispose puts them back.
    protected void ClearAiKeys()
    {
        savedAiKeys = Array.ConvertAll(AiKeyVariables, Environment.GetEnvironmentVariable);
        Array.ForEach(AiKeyVariables, name => Environment.SetEnvironmentVariable(name, null));
    }

    // The program's event bus starts empty and its messages go to the messages list.
    protected void ListenToEventBus()
    {
        listensToEventBus = true;
        GameEventBus.ResetForTests();
        GameEventBus.MessageRequested += messages.Add;
    }

    // The release, licence and upload server stand-in, serving from the data directory.
    protected void StartServer()
    {
        Directory.CreateDirectory(dataDir);
        server = StandInServer.Start(0, new StandInServerOptions { ManifestPath = Path.Combine(dataDir, "release.json"), UploadDirectory = Path.Combine(dataDir, "uploads") });
        Environment.SetEnvironmentVariable(LicenseGateService.EnvVarActivationUrl, server.BaseUrl + "api/4d-shapes/activate");
    }

    // Answers one request on a free 127.0.0.1 port with the given status and body, showing the request to seen first.
    protected static HttpListener ServeOnce(int status, byte[] body, out string baseUrl, Action<HttpListenerRequest> seen = null)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        HttpListener server = new HttpListener();
        server.Prefixes.Add(baseUrl);
        server.Start();
        server.BeginGetContext(result =>
        {
            HttpListenerContext context = server.EndGetContext(result);
            seen?.Invoke(context.Request);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }, null);
        return server;
    }

    // The main scene behind the licence gate; for a returning user the intro and the onboarding were seen before.
    protected static void BuildScene(int frames = 5, bool returningUser = true)
    {
        if (returningUser)
        {
            PlayerPrefs.SetInt("SelbeDexStartupIntroSeen", 1);
            PlayerPrefs.SetInt("OnboardingSeen", 1);
        }

        Host.RunInitializeOnLoadMethods();
        MainScene.Build(withLicenseGate: false);
        Host.Frames(frames);
    }

    protected static T Find<T>() where T : UnityEngine.Object
    {
        return UnityEngine.Object.FindAnyObjectByType<T>(FindObjectsInactive.Include);
    }

    protected static Rotatable4DObject CurrentRotatable(GeometryManager geometry)
    {
        return geometry.GetCurrentShape().GetComponentInChildren<Rotatable4DObject>();
    }

    protected static void Tap(KeyCode key, int frames = 2)
    {
        Host.TapKey(key);
        Host.Frames(frames);
    }

    // Frames for up to 20 seconds until done, for work on other threads.
    protected static void RunUntil(Func<bool> done)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < deadline)
        {
            Host.Step();
            Thread.Sleep(2);
        }

        Assert.True(done());
    }

    // Up to the given number of frames, 5 ms apart, until done; whether it is.
    protected static bool StepUntil(Func<bool> done, int frames)
    {
        for (int i = 0; i < frames && !done(); i++)
        {
            Host.Step();
            Thread.Sleep(5);
        }

        return done();
    }
}
