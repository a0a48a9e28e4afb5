// Stand-in for resources/plugin-setup/MQPluginInstaller.exe, which the update installer runs after a
// completed update. It appends its arguments as one tab-separated line to plugin-setup.log beside its exe and exits.
using System;
using System.IO;

internal class MQPluginInstaller {
    private static void Main(string[] args) { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin-setup.log"), String.Join("\t", args) + Environment.NewLine); }
}
