using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

// Several tests read the stand-in's shared records (TaskDialog.Shown) and the process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeTo.Revit.Tests;

/// <summary>Builds stand-in models the way Revit hands them to the add-in.</summary>
internal static class Model
{
    /// <summary>A temporary home for the whole run: the data and Documents folders never reach the real home.</summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "lanmeto-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        // A special folder counts only when it exists, so exports without a folder land in Documents
        // and the add-in's data folder stays in the temporary home.
        foreach (var folder in new[] { "Documents", Path.Combine(".local", "share"), ".config" })
            Directory.CreateDirectory(Path.Combine(Home, folder));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("LANMETO_URL", "http://127.0.0.1:9");
    }

    /// <summary>An open project with a level and a 3D view type, active in a new session.</summary>
    public static (Document Doc, UIApplication Ui) Project(string title = "Model")
    {
        var doc = new Document(new Autodesk.Revit.ApplicationServices.Application(), title);
        return (doc, new UIApplication(doc));
    }

    /// <summary>Runs a change inside a transaction, as the add-in would.</summary>
    public static T Change<T>(Document doc, Func<T> change)
    {
        using var t = new Transaction(doc, "test");
        t.Start();
        var result = change();
        t.Commit();
        return result;
    }

    public static void Change(Document doc, Action change) => Change(doc, () => { change(); return 0; });

    /// <summary>A plain model element with a box, as the host would have it.</summary>
    public static Element Box(Document doc, BuiltInCategory category, double x, double y, double z, double size = 1, string name = "")
        => new(doc, category, name) { Box = new BoundingBoxXYZ { Min = new XYZ(x, y, z), Max = new XYZ(x + size, y + size, z + size) } };
}
