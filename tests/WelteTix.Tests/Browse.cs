/*
 * Runs Browser.dll under dotnet as a child process with piped input and output, feeds it
 * newline-separated actions and returns all it printed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace WelteTix.Tests {
    /// <summary>Runs the start, the browser stand-in, with the actions on its standard input; answers what it printed.</summary>
    static class Browse {
        public static string Run(string actions, params string[] args) {
            using var browser = Start(args);
            // Carriage returns are stripped so each action ends in a bare newline; closing input
            // marks the end of the actions.
            browser.StandardInput.Write(actions.Replace("\r", ""));
            browser.StandardInput.Close();
            return Finish(browser);
        }

        public static Process Start(params string[] args) {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Browser.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            return Process.Start(start);
        }

        public static string Finish(Process browser) {
            // Reading to the end before waiting avoids blocking on a child that fills its output
            // pipe.
            var output = browser.StandardOutput.ReadToEnd();
            browser.WaitForExit();
            return output;
        }
    }
}
