using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using EnergyHub;
using NebulaAPI;
using UnityEngine;

/// <summary>One game of a multiplayer session, as its own process (`EnergyHub.Tests.dll host|client`):
/// the host's part, the plug-in, a one-planet save with a hub. It reads one command a line and
/// answers "= value"; each packet the game sends goes out first as "packet BASE64", and a
/// "packet BASE64" line in is a packet arriving.</summary>
public static class Side
{
    static PlanetData _planet;
    static int _hub;

    static int Mode() => HubManager.Get(_planet.id, _hub)?.mode ?? -1;

    public static void Main(string[] args)
    {
        Logger.Listeners.Clear();
        Host.LoadGameTables();
        Host.LoadPlugin(Path.Combine(Path.GetTempPath(), "energyhub-tests", Path.GetRandomFileName()));
        Host.EndPreload();
        Time.time = 60f;  // a game that has run a while before the save loads
        var inbox = new Queue<byte[]>();
        var outbox = new Queue<byte[]>();
        NebulaModAPI.Join(args[0] == "host", inbox, outbox);
        for (string line; (line = Console.ReadLine()) != null;)
        {
            var word = line.Split(' ');
            object answer = "";
            switch (word[0])
            {
                case "packet": inbox.Enqueue(Convert.FromBase64String(word[1])); break;
                case "open":
                    _planet = Host.OpenSave(1, 2_000_000_000, 500_000_000)[0];
                    _hub = Host.BuildHub(_planet, new Vector3(0, 200, 0));
                    answer = _planet.id;
                    break;
                case "frames": for (int i = int.Parse(word[1]); i > 0; i--) Host.Frame(); break;
                case "click":
                    UIRoot.instance.uiGame.OnPlayerInspecteeChange(EObjectType.Entity, _hub);
                    answer = Host.Click(word[1]) + " " + Mode();
                    UIRoot.instance.uiGame.OnPlayerInspecteeChange(EObjectType.Entity, 0);
                    break;
                case "mode": answer = Mode(); break;
                case "authoritative": answer = MP.Authoritative; break;
                case "loading": NebulaModAPI.RaisePlanetLoadRequest(int.Parse(word[1])); break;
                case "loaded": NebulaModAPI.RaisePlanetLoadFinished(int.Parse(word[1])); break;
            }
            while (outbox.Count > 0) Console.WriteLine("packet " + Convert.ToBase64String(outbox.Dequeue()));
            Console.WriteLine("= " + answer);
        }
    }
}
