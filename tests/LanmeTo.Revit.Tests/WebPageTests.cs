/*
 * Runs four commands, each of which must return Succeeded. It then checks that together they
 * handed exactly the expected URLs to a substitute xdg-open script, which appends each one to a
 * file.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace LanmeTo.Revit.Tests;

public class WebPageTests
{
    [Fact]
    public void EachCommandOpensItsPageUnderTheBaseUrl()
    {
        // The system's opener is a script of the test's own, placed first on PATH.
        var bin = Path.Combine(Model.Home, "bin");
        var seen = Path.Combine(Model.Home, "opened.txt");
        Directory.CreateDirectory(bin);
        var opener = Path.Combine(bin, "xdg-open");
        File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> '" + seen + "'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending makes this script win over any real xdg-open; the finally block restores
        // PATH.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            foreach (IExternalCommand c in new IExternalCommand[] { new OpenWebCommand(), new AccountCommand(), new SettingsCommand(), new HelpCommand() })
            {
                string message = "";
                Assert.Equal(Result.Succeeded, c.Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
            }
            var want = new[] { "/overview", "/ayarlar?b=hesap", "/ayarlar", "/yardim" }.Select(p => "http://127.0.0.1:9" + p).ToList();
            // Waits up to 100 × 50 ms = 5 s, as launches may finish after Execute returns; stops
            // once four lines exist.
            for (int i = 0; i < 100 && (!File.Exists(seen) || File.ReadAllLines(seen).Length < want.Count); i++) Thread.Sleep(50);
            // Sorting both sides ignores launch order but still catches extra or repeated URLs.
            Assert.Equal(want.OrderBy(x => x), File.ReadAllLines(seen).OrderBy(x => x));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
