// Stand-in for the music player that the update installer starts. It appends its arguments as one
// tab-separated line to player.log beside its exe, answers --mq-update-plan=FILE with launched.json
// beside that plan, then stays open as a player does: ten seconds.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

internal class Player {
    private static void Main(string[] args) {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "player.log"), String.Join("\t", args) + Environment.NewLine);
        JavaScriptSerializer json = new JavaScriptSerializer();
        foreach (string arg in args) if (arg.StartsWith("--mq-update-plan=", StringComparison.Ordinal)) {
            string file = arg.Substring("--mq-update-plan=".Length);
            Dictionary<string, object> plan = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(file), "launched.json"), json.Serialize(new { token = plan["handshakeToken"], version = plan["version"], pid = Process.GetCurrentProcess().Id }));
        }
        Thread.Sleep(10000);
    }
}
