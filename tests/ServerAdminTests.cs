using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

public class ServerAdminTests
{
    // The project's root, seen from tests/bin/Debug/net10.0/.
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private const string Server = "Binaries/Win64/PalServer-Win64-Test-Cmd.exe";

    [Fact]
    public void StartsTheServerAndBacksUpTheSavesOnce()
    {
        BackUpOnce(File.ReadAllText(Path.Combine(Root, "stubs", Server)));
    }

    [Fact]
    public void BacksUpAndRestartsWhenTheServerHasQuitBeforeTheBackup()
    {
        // A server that passes the start check, then quits before the first backup a second later.
        BackUpOnce("#!/bin/sh\necho \"$*\" >> ServerSave.txt\nsleep 0.3\n");
    }

    private static void BackUpOnce(string server)
    {
        // ServerFileName is relative to the saves repository: the server goes in beside it.
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "Binaries/Win64"));
        File.WriteAllText(Path.Combine(dir, Server), server);
        File.SetUnixFileMode(Path.Combine(dir, Server), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var saves = Directory.CreateDirectory(Path.Combine(dir, "Saves/World")).Parent.FullName;
        Git(saves, "init -q");
        Git(saves, "config user.name Test");
        Git(saves, "config user.email test@localhost");
        File.WriteAllText(Path.Combine(saves, "World/Level.sav"), "level");
        File.WriteAllText(Path.Combine(saves, "World/Players.sav"), "players");

        var started = DateTime.Now.AddSeconds(-1);
        var program = Process.Start(new ProcessStartInfo("mono", Path.Combine(Root, "src/bin/Debug/net48/ServerAdmin.exe")) { WorkingDirectory = saves });
        try
        {
            // The first backup comes about a second after the start; the rest is room for a slow machine.
            Thread.Sleep(15000);
            Assert.False(program.HasExited);
            // One commit only, so its message parses whole as the local time.
            var message = DateTime.ParseExact(Git(saves, "log --format=%s").Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.InRange(message, started, DateTime.Now);
            var committed = Git(saves, "show --name-only --format= HEAD");
            Assert.Contains("World/Level.sav", committed);
            Assert.Contains("World/Players.sav", committed);
            // The stand-in adds a line of its arguments at each start: the first start and the restart.
            var starts = File.ReadAllLines(Path.Combine(saves, "ServerSave.txt"));
            Assert.Equal(2, starts.Length);
            Assert.All(starts, line => Assert.StartsWith("port=8211 players=32 EpicApp=PalServer", line));
        }
        finally
        {
            program.Kill(true);
            program.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    private static string Git(string directory, string arguments)
    {
        var git = Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = directory, RedirectStandardOutput = true });
        var output = git.StandardOutput.ReadToEnd();
        git.WaitForExit();
        return output;
    }
}
