// The start of MineMex outside Unity: what Unity's player and the main scene do, through the stand-in's host.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// Drives the built scene from console input. Each line names keys joined by +, and each name is
/// tapped through Host; then one frame is stepped and any change on the licence gate's labels is
/// printed.
/// </summary>
public static class Program
{
    private static readonly string[] GateLabels = { "Title", "Status", "Detail", "Hint" };

    public static int Main()
    {
        Host.Reset();
        Host.RunInitializeOnLoadMethods();
        MainScene.Build();

        BlockingCollection<string> lines = new BlockingCollection<string>();
        // Console.ReadLine blocks, so a background thread feeds trimmed lines into the queue. End
        // of input completes the queue, and the loop ends once the queue is also empty.
        Thread reader = new Thread(() =>
        {
            string typed;
            while ((typed = Console.ReadLine()) != null)
            {
                lines.Add(typed.Trim());
            }

            lines.CompleteAdding();
        });
        // A background thread does not keep the process alive after Main returns.
        reader.IsBackground = true;
        reader.Start();
        Dictionary<string, string> gateScreen = new Dictionary<string, string>();

        while (!Host.IsQuitRequested && !lines.IsCompleted)
        {
            // TryTake does not wait, so a frame is stepped whether or not a line has arrived.
            if (lines.TryTake(out string line))
            {
                if (line.Equals("quit", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                // For Ctrl+Shift+A, the names Ctrl, Shift and A are tapped in that order before
                // the next step. An unknown name is reported, and the other names are still
                // tapped.
                foreach (string name in line.Split('+', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (TryParseKey(name.Trim(), out KeyCode key))
                    {
                        Host.TapKey(key);
                    }
                    else
                    {
                        Console.WriteLine("Unknown key: " + name.Trim());
                    }
                }
            }

            Host.Step();
            GateScreenChanges(gateScreen).ForEach(Console.WriteLine);
            Thread.Sleep((int)(Host.FrameSeconds * 1000f));
        }

        Application.Quit();
        Host.Step();
        return 0;
    }

    // Nothing is drawn here: the licence gate's screen is read off its labels, each time one shows a new text.
    public static List<string> GateScreenChanges(Dictionary<string, string> shown)
    {
        // The dictionary lives across calls, so a label is reported the first time it is seen and
        // again only when its text changes. With no LicenseGateCanvas the result is empty.
        List<string> lines = new List<string>();
        GameObject gate = GameObject.Find("LicenseGateCanvas");
        foreach (TMP_Text label in gate != null ? gate.GetComponentsInChildren<TMP_Text>() : new TMP_Text[0])
        {
            if (Array.IndexOf(GateLabels, label.name) >= 0 && (!shown.TryGetValue(label.name, out string text) || text != label.text))
            {
                shown[label.name] = label.text;
                lines.Add("[Licence gate] " + label.name + ": " + label.text);
            }
        }

        return lines;
    }

    private static bool TryParseKey(string name, out KeyCode key)
    {
        // A single digit becomes its Alpha name, so 7 gives Alpha7. Ctrl, four letters long,
        // becomes LeftControl, while Shift and Alt become LeftShift and LeftAlt; the parse ignores
        // case, so alt gives Leftalt, which still parses.
        if (name.Length == 1 && char.IsDigit(name[0]))
        {
            name = "Alpha" + name;
        }
        else if (name.Equals("Shift", StringComparison.OrdinalIgnoreCase) || name.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || name.Equals("Alt", StringComparison.OrdinalIgnoreCase))
        {
            name = "Left" + (name.Length == 4 ? "Control" : name);
        }

        // Enum.TryParse also accepts numbers, so a name starting with a digit, such as 12, is
        // rejected, and IsDefined rejects a number such as -5 that no KeyCode has. An empty name
        // fails TryParse first, so name[0] is never read on it.
        return Enum.TryParse(name, true, out key) && !char.IsDigit(name[0]) && Enum.IsDefined(typeof(KeyCode), key);
    }
}
