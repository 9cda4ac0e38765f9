using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;

namespace LanmeTo.Revit;

/// <summary>
/// The BEP's project setup: the project parameters it binds to categories, and the grouping and
/// sort of the sheet browser. Preview compares the setup with the model and writes nothing; Apply
/// binds the parameters the model lacks. A browser organization cannot be written through the
/// API, so BrowserOrganizer drives Revit's dialog for it and checks the result here.
/// </summary>
internal sealed class SetupApplier
{
    // The temporary shared parameter file holds the definitions under this group.
    private const string SharedGroup = "LanmeTo";

    /// <summary>The sheet browser's grouping labels, in order; never null.</summary>
    public List<string> BrowserGroups { get; } = [];

    /// <summary>The sheet browser's sort label; "" when the setup names none.</summary>
    public string BrowserSort { get; private set; } = "";

    private readonly List<Param> _parameters = [];

    private sealed record Param(Guid Guid, string Name, ForgeTypeId Spec, ForgeTypeId Group, bool Instance, List<string> Categories);

    /// <summary>One row a line, tab-separated:
    /// <c>B &lt;label&gt;</c> a sheet browser grouping level, in order, as Revit's dialog names it;
    /// <c>S &lt;label&gt;</c> the sheet sort key (ascending; the last one wins);
    /// <c>P &lt;guid&gt; &lt;name&gt; &lt;spec&gt; &lt;group&gt; &lt;1=instance|0=type&gt; &lt;OST_a,OST_b&gt;</c>
    /// a project parameter and the categories it is bound to (blank guid: a new one, blank spec:
    /// Text, blank group: Data). Other rows are skipped, so an empty payload is an empty setup;
    /// only a bad GUID throws.</summary>
    public static SetupApplier Parse(string payload)
    {
        var setup = new SetupApplier();
        foreach (var raw in (payload ?? "").Replace("\r", "").Split('\n'))
        {
            var f = raw.Split('\t').Select(x => x.Trim()).ToArray();
            if (f.Length < 2) continue;
            switch (f[0])
            {
                case "B":
                    if (f[1].Length > 0) setup.BrowserGroups.Add(f[1]);
                    break;
                case "S":
                    setup.BrowserSort = f[1];
                    break;
                case "P":
                    if (f.Length < 3 || f[2].Length == 0) continue;
                    var guid = Guid.Empty;
                    if (f[1].Length > 0 && !Guid.TryParse(f[1], out guid))
                        throw new FormatException("Parametre GUID'i geçersiz: " + f[1] + " / The parameter GUID is not valid: " + f[1]);
                    string At(int i) => f.Length > i ? f[i] : "";
                    setup._parameters.Add(new Param(guid, f[2],
                        At(3).Length > 0 ? new ForgeTypeId(At(3)) : SpecTypeId.String.Text,
                        At(4).Length > 0 ? new ForgeTypeId(At(4)) : GroupTypeId.Data,
                        At(5) == "1",
                        At(6).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList()));
                    break;
            }
        }
        return setup;
    }

    public string Preview(Document doc) => Run(doc, apply: false);

    public string Apply(Document doc) => Run(doc, apply: true);

    private string Run(Document doc, bool apply)
    {
        var type = apply ? "apply" : "preview";
        var rows = new List<string>();
        var changed = 0;
        var shared = new SharedFile(doc.Application);
        try
        {
            var bound = Bound(doc);
            // One transaction for the whole apply, opened only when a parameter is missing.
            Transaction? txn = null;
            try
            {
                foreach (var p in _parameters)
                {
                    var message = "";
                    string status;
                    var cats = Resolve(doc, p.Categories, out var unknown);
                    if (unknown.Count > 0 || cats.Count == 0)
                    {
                        status = "noCategory";
                        message = "Parametre alamayan ya da bilinmeyen kategori: " + string.Join(", ", unknown) +
                            " / Unknown categories, or ones that take no parameters: " + string.Join(", ", unknown);
                    }
                    else if (!bound.TryGetValue(p.Name, out var found)) status = "missing";
                    else
                    {
                        message = Difference(p, found.Definition, found.Binding, cats);
                        status = message.Length == 0 ? "same" : "different";
                    }
                    if (apply && status == "missing")
                    {
                        if (txn is null)
                        {
                            txn = new Transaction(doc, "LanmeTo: proje kurulumu");
                            txn.Start();
                        }
                        status = Bind(doc, p, cats, shared, out message);
                        if (status == "created") changed++;
                    }
                    rows.Add("{\"name\":" + Json.Str(p.Name) + ",\"binding\":" + Json.Str(p.Instance ? "instance" : "type")
                        + ",\"status\":" + Json.Str(status) + ",\"message\":" + Json.Str(message) + "}");
                }
                if (txn is not null)
                {
                    if (changed > 0) txn.Commit();
                    else txn.RollBack();
                }
            }
            finally
            {
                txn?.Dispose();
                shared.Restore();
            }

            var matches = BrowserMatches(doc, BrowserGroups, BrowserSort, out var current);
            var s = new StringBuilder("{\"type\":").Append(Json.Str(type)).Append(",\"ok\":true,\"document\":").Append(Json.Str(doc.Title));
            s.Append(",\"changed\":").Append(changed.ToString(CultureInfo.InvariantCulture));
            s.Append(",\"rows\":[").Append(string.Join(",", rows)).Append(']');
            s.Append(",\"browser\":{\"current\":").Append(Json.Str(current)).Append(",\"matches\":").Append(matches ? "true" : "false").Append("}}");
            Log.Info("Setup: " + type + " parameters=" + _parameters.Count + " changed=" + changed + " browser=" + (matches ? "1" : "0"));
            return s.ToString();
        }
        catch (Exception e)
        {
            Log.Write("Setup." + type, e);
            return Fail(type, "failed", e.Message);
        }
    }

    /// <summary>The bound project parameters by name; the first binding of a name wins.</summary>
    private static Dictionary<string, (Definition Definition, ElementBinding Binding)> Bound(Document doc)
    {
        var bound = new Dictionary<string, (Definition, ElementBinding)>(StringComparer.Ordinal);
        var it = doc.ParameterBindings.ForwardIterator();
        it.Reset();
        while (it.MoveNext())
            if (it.Current is ElementBinding b && it.Key is { Name: { } name } d) bound.TryAdd(name, (d, b));
        return bound;
    }

    /// <summary>The categories named by their BuiltInCategory keys; unknown keys, and categories
    /// that take no parameters, go to <paramref name="unknown"/>.</summary>
    private static List<Category> Resolve(Document doc, List<string> keys, out List<string> unknown)
    {
        var cats = new List<Category>();
        unknown = [];
        foreach (var key in keys)
        {
            if (Enum.TryParse<BuiltInCategory>(key, out var bic) && Enum.IsDefined(bic)
                && Category.GetCategory(doc, bic) is { AllowsBoundParameters: true } c)
                cats.Add(c);
            else unknown.Add(key);
        }
        return cats;
    }

    /// <summary>How the model's parameter differs from the setup; "" when it has the setup's data type and binds as the setup says.
    /// Categories the model binds beyond the setup are not a difference.</summary>
    private static string Difference(Param p, Definition definition, ElementBinding binding, List<Category> cats)
    {
        var diff = new List<string>();
        if (definition.GetDataType() != p.Spec)
            diff.Add("başka veri türü / another data type: " + definition.GetDataType().TypeId);
        if ((binding is InstanceBinding) != p.Instance)
            diff.Add(p.Instance ? "tip parametresi olarak bağlı / bound as a type parameter" : "örnek parametresi olarak bağlı / bound as an instance parameter");
        var lacking = cats.Where(c => !binding.Categories.Contains(c)).Select(c => c.Name).ToList();
        if (lacking.Count > 0)
            diff.Add("eksik kategoriler / missing categories: " + string.Join(", ", lacking));
        return string.Join("; ", diff);
    }

    /// <summary>Binds one missing parameter in its own sub-transaction, so a failure takes back
    /// only this row.</summary>
    private static string Bind(Document doc, Param p, List<Category> cats, SharedFile shared, out string message)
    {
        message = "";
        using var st = new SubTransaction(doc);
        st.Start();
        try
        {
            var set = new CategorySet();
            foreach (var c in cats) set.Insert(c);
            Binding binding = p.Instance ? new InstanceBinding(set) : new TypeBinding(set);
            if (!doc.ParameterBindings.Insert(shared.Define(p.Name, p.Spec, p.Guid), binding, p.Group))
            {
                st.RollBack();
                message = "Revit bağlamayı kabul etmedi. / Revit did not take the binding.";
                return "failed";
            }
            st.Commit();
            return "created";
        }
        catch (Exception e)
        {
            st.RollBack();
            message = e.Message;
            return "failed";
        }
    }

    /// <summary>
    /// A project parameter is bound from a shared parameter definition, so the definitions are
    /// made in a temporary shared parameter file; the user's own file is put back afterwards.
    /// </summary>
    internal sealed class SharedFile(Autodesk.Revit.ApplicationServices.Application app)
    {
        private string? _temp;
        private string _previous = "";
        private DefinitionGroup? _group;

        public Definition Define(string name, ForgeTypeId spec, Guid guid)
        {
            if (_group is null)
            {
                _previous = app.SharedParametersFilename ?? "";
                _temp = Path.Combine(Path.GetTempPath(), "lanmeto-setup-" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(_temp, "");
                app.SharedParametersFilename = _temp;
                var file = app.OpenSharedParameterFile() ?? throw new InvalidOperationException("Paylaşılan parametre dosyası açılamadı. / The shared parameter file could not be opened.");
                _group = file.Groups.Create(SharedGroup);
            }
            return _group.Definitions.Create(new ExternalDefinitionCreationOptions(name, spec) { GUID = guid == Guid.Empty ? Guid.NewGuid() : guid });
        }

        public void Restore()
        {
            if (_temp is null) return;
            try { app.SharedParametersFilename = _previous; } catch (Exception e) { Log.Write("Setup shared file", e); }
            try { File.Delete(_temp); } catch (Exception e) { Log.Write("Setup shared file", e); }
            _temp = null;
            _group = null;
        }
    }

    /// <summary>The model's categories that take project parameters, with their BuiltInCategory names.</summary>
    public static string Categories(Document doc)
    {
        try
        {
            var cats = new List<(string Name, string? Key)>();
            foreach (Category c in doc.Settings.Categories)
            {
                if (!c.AllowsBoundParameters) continue;
                long v = c.Id.Value;
                // Built-in ids are negative; document-made categories have no BuiltInCategory name.
                string? key = v < 0 && Enum.IsDefined((BuiltInCategory)v) ? ((BuiltInCategory)v).ToString() : null;
                cats.Add((c.Name, key));
            }
            var s = new StringBuilder("{\"type\":\"categories\",\"ok\":true,\"document\":").Append(Json.Str(doc.Title)).Append(",\"categories\":[");
            var first = true;
            foreach (var (name, key) in cats.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                if (!first) s.Append(',');
                first = false;
                s.Append("{\"name\":").Append(Json.Str(name)).Append(",\"bic\":").Append(Json.Str(key)).Append('}');
            }
            return s.Append("]}").ToString();
        }
        catch (Exception e)
        {
            Log.Write("Setup.Categories", e);
            return Fail("categories", "failed", e.Message);
        }
    }

    // ---- the sheet browser ----------------------------------------------------------------------

    /// <summary>Whether the current sheet browser organization groups and sorts as the setup says;
    /// <paramref name="current"/> is its name ("" when there is none). Never throws: the organizer
    /// has no guard around it.</summary>
    public static bool BrowserMatches(Document doc, IEnumerable<string> groups, string sort, out string current)
    {
        current = "";
        try
        {
            var org = BrowserOrganization.GetCurrentBrowserOrganizationForSheets(doc);
            if (org is null) return false;
            current = org.Name ?? "";
            return Matches(doc, org, groups, sort) == true;
        }
        catch (Exception e)
        {
            Log.Write("Setup.BrowserMatches", e);
            return false;
        }
    }

    /// <summary>The same comparison for the sheet organization of that name; null when there is
    /// none or its grouping cannot be read. Never throws.</summary>
    public static bool? NamedBrowserMatches(Document doc, string name, IEnumerable<string> groups, string sort)
    {
        try
        {
            // A view organization may carry the same name; it organizes no sheet and answers null.
            foreach (var org in new FilteredElementCollector(doc).OfClass(typeof(BrowserOrganization)).Cast<BrowserOrganization>())
                if (string.Equals((org.Name ?? "").Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                    && Matches(doc, org, groups, sort) is { } result)
                    return result;
            return null;
        }
        catch (Exception e)
        {
            Log.Write("Setup.NamedBrowserMatches", e);
            return null;
        }
    }

    /// <summary>The organization's folders are read on a sheet it lists; null when it lists none.
    /// Labels compare as the dialog drive picks them: trimmed, in order, ignoring case.</summary>
    private static bool? Matches(Document doc, BrowserOrganization org, IEnumerable<string> groups, string sort)
    {
        var sheet = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).FirstOrDefault(s => org.AreFiltersSatisfied(s.Id));
        if (sheet is null) return null;
        var labels = org.GetFolderItems(sheet.Id).Select(f => Label(doc, f.ElementId).Trim());
        var wanted = (groups ?? []).Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g.Trim());
        if (!labels.SequenceEqual(wanted, StringComparer.OrdinalIgnoreCase)) return false;
        var key = (sort ?? "").Trim();
        // The drive always sets the sort ascending, so a descending one with the same key differs.
        return key.Length == 0
            || (org.SortingOrder == SortingOrder.Ascending
                && string.Equals(Label(doc, org.SortingParameterId).Trim(), key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A parameter's name as the dialog shows it: built-in ones by their label, project
    /// and shared ones by their parameter element's name.</summary>
    private static string Label(Document doc, ElementId id)
    {
        if (id is null || id == ElementId.InvalidElementId) return "";
        if (id.Value < 0) return LabelUtils.GetLabelFor((BuiltInParameter)id.Value);
        return doc.GetElement(id)?.Name ?? "";
    }

    private static string Fail(string type, string reason, string message) =>
        "{\"type\":" + Json.Str(type) + ",\"ok\":false,\"reason\":" + Json.Str(reason) + ",\"message\":" + Json.Str(message) + "}";
}
