/*
 * Starts a server process, then checks once a second whether RestartInterval hours have passed
 * since the last restart time; when they have, it stops the server, stages and commits the working
 * directory with git, and starts the server again. Main owns the loop and the shared _process and
 * _lastSaveTime fields, and CreateProcess runs each git command. The loop ends only when a restart
 * fails to give a running process.
 */
using System;
using System.Diagnostics;

public static class ServerAdmin
{
    private static DateTime _lastSaveTime = new DateTime(2024, 1, 24);
    private static Process _process;
    /// <summary>
    /// Measured in hours against TotalHours: a span of 5.9 hours keeps waiting, and 6.0 triggers a
    /// restart.
    /// </summary>
    private const int RestartInterval = 6;

    private const string ServerFileName = @"..\Binaries\Win64\PalServer-Win64-Test-Cmd.exe";
    private const string Arguments = @"port=8211 players=32 EpicApp=PalServer -useperfthreads -NoAsyncLoadingThread -UseMultithreadForDS  -ServerName=""DemoServer""";

    private static void Main(string[] args)
    {
        _process = Process.Start(ServerFileName, Arguments);
        if(_process == null || _process.HasExited)
        {
            Console.WriteLine("Start Server Failed!!!");
            return;
        }
        while(true)
        {
            System.Threading.Thread.Sleep(1000);
            var now = DateTime.Now;
            var span = now - _lastSaveTime;
            if (span.TotalHours >= RestartInterval)
            {
                // This is set before the restart steps, so the next interval counts from this
                // check rather than from when the new server is up.
                _lastSaveTime = now;
                // The server may have quit on its own since it was started, and Kill throws on a
                // process that has exited.
                if (!_process.HasExited)
                {
                    _process.Kill();
                }
                _process.Dispose();
                System.Threading.Thread.Sleep(1000);
                string output;
                CreateProcess("git", "add .", out output);
                Console.WriteLine("@@@@@@@@@@@@");
                Console.WriteLine(output);
                Console.WriteLine("@@@@@@@@@@@@@@@@@@@@@");
                // The commit message is the current local time, written as year-month-day
                // hour:minute:second.
                CreateProcess("git", $"commit -m \"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"", out output);
                Console.WriteLine();
                Console.WriteLine(output);
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine(output);
                Console.WriteLine();
                System.Threading.Thread.Sleep(1000);

                _process = Process.Start(ServerFileName, Arguments);
                if (_process == null || _process.HasExited)
                {
                    break;
                }
            }
        }
        Console.WriteLine("Start Server Failed!!!");
    }



    private static bool CreateProcess(string command, string arguments, out string output)
    {
        Process gitProcess = new Process();
        gitProcess.StartInfo.FileName = command;
        gitProcess.StartInfo.Arguments = arguments;
        gitProcess.StartInfo.RedirectStandardOutput = true;
        gitProcess.StartInfo.RedirectStandardError = true;
        gitProcess.StartInfo.UseShellExecute = false;
        gitProcess.Start();

        // Standard output is read asynchronously while standard error is read to its end, so
        // neither redirected pipe can fill up and stall the child.
        var standardOutput = gitProcess.StandardOutput.ReadToEndAsync();
        var error = gitProcess.StandardError.ReadToEnd();
        output = standardOutput.Result + error;
        gitProcess.WaitForExit();
        gitProcess.Dispose();
        // Failure is judged only by text on standard error. The exit code is not checked.
        if (!string.IsNullOrEmpty(error))
        {
            return false;
        }
        return true;
    }
}
