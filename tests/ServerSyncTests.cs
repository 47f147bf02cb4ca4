/*
 * Starts a server as a separate process in a folder of its own, with a config that is locked and
 * has RunSpeed 2.5, and then connects this process to it. Locked server values must win only while
 * connected and locked, a client with another version must be refused, and quitting must make the
 * server write its config again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Tests;

public class ServerSyncTests
{
    [Fact]
    public void LockedServersValuesWinWhileConnected_OtherVersionsAreRejected_AndQuitSavesTheServersConfig()
    {
        string folder = Directory.CreateTempSubdirectory("agility-server").FullName, config = Path.Combine(folder, "BepInEx", "config", "seltetor.Agility.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, "[1- ServerSync]\nLock Configuration = On\n[2- General]\nRunSpeed Factor = 2.5\n");
        // Port 0 makes the system choose a free port, which is then released for the server to
        // use.
        TcpListener free = new(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using Process server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "example.dll"), "server", port.ToString()])
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        StringBuilder log = new();
        // Output lines arrive on another thread, so both appending and reading take the lock.
        server.OutputDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
        server.BeginOutputReadLine();
        Func<string, bool> logged = text => { lock (log) return log.ToString().Contains(text); };
        Assert.True(Game.WaitFor(() => logged("listening")));

        new ZNet(false).Connect("127.0.0.1", port);
        Assert.True(Game.WaitFor(() => Agility.Plugin._runSpeedFactor.Value == 2.5f));
        // Unlocking on the server brings back the client's own 1.5; locking again brings back 2.5.
        File.WriteAllText(config, File.ReadAllText(config).Replace("Lock Configuration = On", "Lock Configuration = Off"));
        Assert.True(Game.WaitFor(() => Agility.Plugin._runSpeedFactor.Value == 1.5f));
        File.WriteAllText(config, File.ReadAllText(config).Replace("Lock Configuration = Off", "Lock Configuration = On"));
        Assert.True(Game.WaitFor(() => Agility.Plugin._runSpeedFactor.Value == 2.5f));
        ZNet.instance.Shutdown();
        // After the disconnect the client's own value is back.
        Assert.Equal(1.5f, Agility.Plugin._runSpeedFactor.Value);

        object configSync = Game.Field<object>("_configSync");
        // With version 1.0.0 the server refuses the client, logs both versions and sends nothing,
        // so the value stays 1.5.
        configSync.GetType().GetField("CurrentVersion")!.SetValue(configSync, "1.0.0");
        try
        {
            new ZNet(false).Connect("127.0.0.1", port);
            Assert.True(Game.WaitFor(() => logged("version 1.0.0 of Agility: the server has version 1.1.0")));
            Assert.Equal(1.5f, Agility.Plugin._runSpeedFactor.Value);
        }
        finally
        {
            ZNet.instance?.Shutdown();
            // Sets the real version again for the tests that follow.
            configSync.GetType().GetField("CurrentVersion")!.SetValue(configSync, Agility.Plugin.modVersion);
        }

        // The config is deleted first, so the 2.5 read afterwards can only come from the file the
        // server writes when it quits.
        File.Delete(config);
        server.StandardInput.WriteLine("quit");
        Assert.True(server.WaitForExit(20000));
        Assert.Equal(0, server.ExitCode);
        Assert.Contains("RunSpeed Factor = 2.5", File.ReadAllText(config));
    }
}
