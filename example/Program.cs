// The start: does the engine's part for the game. It registers and loads level 0, runs the frames
// in real time and applies one command a line from stdin between frames.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

/// <summary>Entry point: dotnet run --project example -- --mode 1|2|3 [--lobby URL --appkey KEY --room-type T --nick NAME]</summary>
public static class Program
{
    public static void Main(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--mode": GameMode.iMode = int.Parse(args[i + 1]); break;
                case "--lobby": Scene.Lobby = args[i + 1]; break;
                case "--appkey": Scene.AppKey = args[i + 1]; break;
                case "--room-type": Scene.RoomType = args[i + 1]; break;
                case "--nick": Scene.Nick = args[i + 1]; break;
            }
        }
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }
            lines.Add("quit");
        }) { IsBackground = true }.Start();

        Scene.Register();
        Engine.LoadLevel(0);
        Engine.RealTime = true;
        const float frame = 1f / 60f;
        float waiting = 0;
        while (true)
        {
            Engine.Step(frame);
            waiting -= frame;
            while (waiting <= 0 && lines.TryTake(out string line))
            {
                waiting = Scene.Command(line);
                if (waiting < 0)
                {
                    Engine.Quit();
                    return;
                }
            }
        }
    }
}
