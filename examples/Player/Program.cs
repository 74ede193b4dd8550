// The start of MineMex outside Unity: what Unity's player and the main scene do, through the stand-in's host.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

public static class Program
{
    public static int Main()
    {
        Host.Reset();
        Host.RunInitializeOnLoadMethods();
        MainScene.Build();

        BlockingCollection<string> lines = new BlockingCollection<string>();
        Thread reader = new Thread(() =>
        {
            string typed;
            while ((typed = Console.ReadLine()) != null)
            {
                lines.Add(typed.Trim());
            }

            lines.CompleteAdding();
        });
        reader.IsBackground = true;
        reader.Start();

        while (!Host.IsQuitRequested && !lines.IsCompleted)
        {
            if (lines.TryTake(out string line))
            {
                if (line.Equals("quit", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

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
            Thread.Sleep((int)(Host.FrameSeconds * 1000f));
        }

        Application.Quit();
        Host.Step();
        return 0;
    }

    private static bool TryParseKey(string name, out KeyCode key)
    {
        if (name.Length == 1 && char.IsDigit(name[0]))
        {
            name = "Alpha" + name;
        }
        else if (name.Equals("Shift", StringComparison.OrdinalIgnoreCase) || name.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || name.Equals("Alt", StringComparison.OrdinalIgnoreCase))
        {
            name = "Left" + (name.Length == 4 ? "Control" : name);
        }

        return Enum.TryParse(name, true, out key) && !char.IsDigit(name[0]) && Enum.IsDefined(typeof(KeyCode), key);
    }
}
