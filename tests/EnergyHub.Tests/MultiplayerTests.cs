/*
 * Runs a host and a client as two child processes speaking a line protocol over standard input and
 * output. Game relays any line starting with "packet " into its peer's queue. That queue is
 * written to the peer's input just before the peer's next command. This way packets move only when
 * the test steps a game, and it controls the order. Replies have their first two characters
 * removed before they are returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using EnergyHub;
using Xunit;

public class MultiplayerTests
{
    /// <summary>A game run by Side in its own process; packets it sends wait for its peer's next command.</summary>
    sealed class Game : IDisposable
    {
        readonly Process _process;
        readonly List<string> _arriving = new List<string>();
        public Game Peer;

        public Game(string role)
        {
            // Uses the dotnet host named by DOTNET_HOST_PATH when it is set, and falls back to
            // "dotnet" on the path.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(typeof(Side).Assembly.Location);
            start.ArgumentList.Add(role);
            _process = Process.Start(start);
        }

        public string Do(string command)
        {
            // Queued packets from the peer go in before the command, so the command sees the
            // peer's earlier output.
            foreach (var packet in _arriving) Send(packet);
            _arriving.Clear();
            return Send(command);
        }

        string Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            while (true)
            {
                // A null line means the child's output closed, so the test fails with the command
                // that was last sent.
                var answer = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the game ended at: " + line);
                if (answer.StartsWith("packet ")) Peer._arriving.Add(answer);
                else return answer.Substring(2);
            }
        }

        /// <summary>
        /// Closing standard input ends the child's command loop, and WaitForExit blocks until it
        /// has exited.
        /// </summary>
        public void Dispose() { _process.StandardInput.Close(); _process.WaitForExit(); }
    }

    static (Game host, Game client) Session()
    {
        var host = new Game("host");
        var client = new Game("client") { Peer = host };
        host.Peer = client;
        return (host, client);
    }

    static void Both(Game host, Game client, int frames)
    {
        // Host and client alternate single frames, so each frame's packets are delivered on the
        // other side's next step.
        for (int i = 0; i < frames; i++) { host.Do("frames 1"); client.Do("frames 1"); }
    }

    [Fact]
    public void TheClientsRequestReachesTheHostAndTheHostsStateReachesTheClient()
    {
        var (host, client) = Session();
        using (host)
        using (client)
        {
            host.Do("open");
            client.Do("open");
            Both(host, client, 5);
            Assert.Equal("True", host.Do("authoritative"));
            Assert.Equal("False", client.Do("authoritative"));

            // The client's click must cross to the host and come back before the mode changes on
            // either side.
            Assert.Equal("True 1", client.Do("click mSend"));
            Both(host, client, 2);
            Assert.Equal(((int)HubMode.Send).ToString(), host.Do("mode"));

            Assert.Equal("True 2", host.Do("click mRecv"));
            Both(host, client, 120);
            Assert.Equal(((int)HubMode.Receive).ToString(), client.Do("mode"));
        }
    }

    [Fact]
    public void AHubStateThatArrivesBeforeThePlanetLoadsWaitsForIt()
    {
        var (host, client) = Session();
        using (host)
        using (client)
        {
            string planet = host.Do("open");
            host.Do("frames 2");
            Assert.Equal("True 4", host.Do("click mBat"));
            // The client is told the planet is loading before it opens it, so the host's battery
            // state arrives early.
            client.Do("loading " + planet);
            Both(host, client, 2);

            client.Do("open");
            // Until "loaded" is sent, the client reports -1 for the mode, so the early state is
            // held and not applied.
            Assert.Equal("-1", client.Do("mode"));
            client.Do("loaded " + planet);
            Assert.Equal(((int)HubMode.Battery).ToString(), client.Do("mode"));
        }
    }
}
