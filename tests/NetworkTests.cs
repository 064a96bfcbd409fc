/*
 * Tests that run the example as a second dotnet process, either as a server or as one more client,
 * and drive the test process's own game through World as a client of that server. ExampleProcess
 * writes a config into a fresh temp folder, takes a free loopback port, starts the process and
 * blocks until its output says it is listening or has joined. Each test then connects
 * ZNet.instance, waits for synced state to arrive, and disconnects in a finally block so the
 * shared world is offline again afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GateOfOrethority;
using Xunit;

/// <summary>
/// The example started in a working folder and config of its own: as a server, which the test
/// process joins as a client, or as one more client of such a server.
/// </summary>
public sealed class ExampleProcess : IDisposable
{
    private readonly Process process;
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly StringBuilder output = new StringBuilder();

    public ExampleProcess(string config, int serverPort = 0)
    {
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.PluginGUID + ".cfg"), config);

        // Binding port 0 makes the OS pick a free port; the listener is stopped at once so the
        // child process can bind that port itself.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();

        ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        // A serverPort of 0 starts a server on this object's own Port; any other value starts a
        // client that connects to serverPort.
        foreach (string arg in new[] { typeof(Program).Assembly.Location, serverPort == 0 ? "server" : "connect", (serverPort == 0 ? Port : serverPort).ToString() })
            start.ArgumentList.Add(arg);
        process = Process.Start(start);
        // Output lines arrive on another thread while WaitUntil reads the buffer, so both sides
        // lock it.
        process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        World.WaitUntil(() => { lock (output) return output.ToString().Contains(serverPort == 0 ? "Server listening" : "joined"); });
    }

    public int Port { get; }

    public void Type(string line) => process.StandardInput.WriteLine(line);

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, and waiting for it to exit comes before deleting
        // the folder it works in.
        process.Kill(true);
        process.WaitForExit(10000);
        Directory.Delete(folder, true);
    }
}

/// <summary>
/// The World collection runs these tests one at a time, because they share the static world and its
/// network state.
/// </summary>
[Collection("World")]
public class NetworkTests
{
    public NetworkTests() => World.Reset();

    [Fact]
    public void J5_JoiningClientUsesTheServersConfigUntilItDisconnects()
    {
        using ExampleProcess server = new ExampleProcess("[$item_copperore]\nEnabled = false\n");
        World.Run("give $item_copperore");
        try
        {
            ZNet.instance.Connect(server.Port);
            // Copper ore stops being blocked only once the server's config, which disables its
            // rule, has replaced the local one.
            World.WaitUntil(() => !Plugin.BlockedItems.ContainsKey("$item_copperore"));

            Assert.Contains("goes through the portal", World.Run("teleport"));
            Assert.Equal("defeated_gdking", Plugin.BlockedItems["$item_bronze"].RequiredKey);
            Assert.True(Plugin.BlockedItems.ContainsKey("$item_tin"));
        }
        finally
        {
            World.Run("disconnect");
        }

        // After disconnecting, the local config applies again, so the copper ore given earlier
        // blocks the portal and tin has no rule.
        Assert.Contains("The roots hold tight", World.Run("teleport"));
        Assert.False(Plugin.BlockedItems.ContainsKey("$item_tin"));
    }

    [Fact]
    public void J3_BossDeathOnTheServerOrAnotherClientGrantsTheClientsPlayerByRpc_AndANonAuthoritativeServerLeavesItsConfig()
    {
        using ExampleProcess server = new ExampleProcess("[General]\nServerAuthoritative = false\n[$item_copperore]\nEnabled = false\n");
        try
        {
            ZNet.instance.Connect(server.Port);
            // Two players means the server's player is visible here as well as the local one.
            World.WaitUntil(() => Player.GetAllPlayers().Count == 2);
            server.Type("kill gd_king 10");
            World.WaitUntil(() => World.HasPersonalKey("defeated_gdking"));

            Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_gdking"));

            // A boss that dies on another client: that client's only peer is the server.
            using ExampleProcess other = new ExampleProcess("", server.Port);
            other.Type("kill Bonemass 10");
            World.WaitUntil(() => World.HasPersonalKey("defeated_bonemass"));

            Assert.True(Plugin.BlockedItems.ContainsKey("$item_copperore"));
            Assert.Contains("goes through the portal", World.Run("give $item_copperore", "teleport"));
        }
        finally
        {
            World.Run("disconnect");
        }
    }
}
