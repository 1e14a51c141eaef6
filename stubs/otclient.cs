// Stands in for the game client (Client/otclient.exe, hosts.md §3); stubs/start compiles it with mcs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

internal static class OtClient
{
    // The launcher hands over the ticket and character only through the environment, so the
    // values it set are written where a tester can read them.
    private static int Main()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        List<string> names = new List<string>();
        foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables())
        {
            string name = (string)variable.Key;
            if (name.StartsWith("LANVEBEX_", StringComparison.OrdinalIgnoreCase)) names.Add(name);
        }
        names.Sort(StringComparer.Ordinal);
        StringBuilder text = new StringBuilder();
        text.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(" jogo aberto em ").Append(Environment.CurrentDirectory).Append('\n');
        foreach (string name in names) text.Append(name).Append('=').Append(Environment.GetEnvironmentVariable(name)).Append('\n');
        File.AppendAllText(Path.Combine(folder, "lanvebex-redemption.log"), text.ToString());
        // A game stays open for a while, which keeps the launcher's "games open" state real.
        Thread.Sleep(TimeSpan.FromMinutes(10));
        return 0;
    }
}
