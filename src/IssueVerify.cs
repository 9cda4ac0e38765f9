using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit;

/// <summary>
/// Reads the current values of the named parameters on the referenced elements
/// for the web Issues board's check, so it can spot values changed in Revit
/// but not yet ingested, without waiting for a sync. Read-only.
/// </summary>
internal static class IssueVerify
{
    const int MaxRefs = 10000;
    const int MaxParameters = 64;
    const string NoModel = "Açık bir proje modeli yok. / No project model is open.";

    /// <summary>Payload begins with a <c>LANMETO-VERIFY</c> header, then one
    /// line per probe: <c>G &lt;GlobalId&gt;</c> or <c>E &lt;UniqueId&gt;</c> (an
    /// element reference) and <c>P &lt;name&gt;</c> (a parameter). Reports
    /// <c>{ok:true, elements:[{ref, found, name, typeName, category,
    /// values:{name:string|null}}]}</c>; a value is null when the parameter
    /// does not exist on that element.</summary>
    public static string Run(UIApplication ui, string payload)
    {
        Request request;
        try { request = Request.Parse(payload); }
        catch (Exception e)
        {
            Log.Write("Issue.Verify parse", e);
            return Fail("failed", "Doğrulama verisi tanınmadı. / The verification data was not recognised.");
        }
        var doc = ui.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument) return Fail("noDocument", NoModel);
        // Zero refs is rejected, but zero parameters is allowed and yields empty `values` objects.
        if (request.Refs.Count == 0) return Fail("failed", "Doğrulanacak eleman yok. / There are no elements to verify.");
        if (request.Refs.Count > MaxRefs)
            return Fail("failed", "Doğrulanacak eleman çok fazla (" + request.Refs.Count + "; en fazla " + MaxRefs + "). / Too many elements to verify (" + request.Refs.Count + "; at most " + MaxRefs + ").");
        if (request.Parameters.Count > MaxParameters)
            return Fail("failed", "Sınanacak parametre çok fazla (" + request.Parameters.Count + "; en fazla " + MaxParameters + "). / Too many parameters to check (" + request.Parameters.Count + "; at most " + MaxParameters + ").");

        try
        {
            // GlobalIds are resolved together in one batch. UniqueIds are resolved one at a time
            // inside the loop. With no GlobalIds, an empty ordinal map stands in and no batch
            // lookup runs.
            var globals = request.Refs.Where(r => r.Ifc).Select(r => r.Id).ToList();
            var byGlobal = globals.Count > 0 ? ElementLookup.ByGlobalIds(doc, globals) : new Dictionary<string, Element>(StringComparer.Ordinal);

            // This only sizes the buffer up front. For example, 10 refs and 4 parameters reserve
            // 256 + 10 × (96 + 4 × 32) = 2496 chars.
            var s = new StringBuilder(256 + request.Refs.Count * (96 + request.Parameters.Count * 32));
            s.Append("{\"type\":\"issueVerify\",\"ok\":true,\"elements\":[");
            var found = 0;
            for (var i = 0; i < request.Refs.Count; i++)
            {
                var item = request.Refs[i];
                var e = item.Ifc ? byGlobal.GetValueOrDefault(item.Id) : ElementLookup.ByUniqueId(doc, item.Id);
                if (i > 0) s.Append(',');
                s.Append("{\"ref\":").Append(Json.Str(item.Id));
                if (e == null)
                {
                    // A missing element still carries every key, with nulls and empty values, so
                    // all entries share one shape.
                    s.Append(",\"found\":false,\"name\":null,\"typeName\":null,\"category\":null,\"values\":{}}");
                    continue;
                }
                found++;
                var type = TypeOf(doc, e);
                s.Append(",\"found\":true");
                s.Append(",\"name\":").Append(Json.Str(SafeName(e)));
                s.Append(",\"typeName\":").Append(Json.Str(type == null ? "" : SafeName(type)));
                s.Append(",\"category\":").Append(Json.Str(CategoryName(e)));
                s.Append(",\"values\":{");
                for (var p = 0; p < request.Parameters.Count; p++)
                {
                    if (p > 0) s.Append(',');
                    var name = request.Parameters[p];
                    s.Append(Json.Str(name)).Append(':').Append(Json.Str(Value(e, type, name)));
                }
                s.Append("}}");
            }
            s.Append("]}");
            Log.Info("Issue: verify refs=" + request.Refs.Count + " globalIds=" + globals.Count +
                     " found=" + found + " parameters=" + request.Parameters.Count);
            return s.ToString();
        }
        catch (Exception e)
        {
            Log.Write("Issue.Verify", e);
            // Any failure here drops the partial JSON and reports only the failure.
            return Fail("failed", e.Message);
        }
    }

    /// <summary>The element's type — parameters are checked on the instance
    /// first, then its type.</summary>
    internal static ElementType? TypeOf(Document doc, Element e)
    {
        try
        {
            var typeId = e.GetTypeId();
            // Elements without a type give null, and their lookups then use the instance alone.
            if (typeId == null || typeId == ElementId.InvalidElementId) return null;
            return doc.GetElement(typeId) as ElementType;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The parameter's current value — instance first, then its type —
    /// as a string; null when neither defines it or it cannot be read.</summary>
    private static string? Value(Element e, ElementType? type, string name)
    {
        try
        {
            var parameter = e.LookupParameter(name);
            // If the instance defines the name, its value wins even when the type defines it too.
            if (parameter == null) parameter = type?.LookupParameter(name);
            return Text(parameter);
        }
        catch (Exception e2) { Log.Write("Issue.Verify value", e2); return null; }
    }

    /// <summary>The parameter's effective text, falling back to an invariant
    /// form; "" when it has no value, null only when absent.</summary>
    internal static string? Text(Parameter? p)
    {
        if (p == null) return null;
        // An existing parameter with no value gives "", which keeps it distinct from null
        // (absent).
        if (!p.HasValue) return "";
        switch (p.StorageType)
        {
            case StorageType.String:
                return p.AsString() ?? p.AsValueString() ?? "";
            case StorageType.Integer:
                // The display form (with units, as Revit formats it) is preferred. The invariant
                // number is used only when no display form exists.
                return p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.InvariantCulture);
            case StorageType.Double:
                return p.AsValueString() ?? Number(p.AsDouble());
            case StorageType.ElementId:
                // A null id is reported as -1.
                return p.AsValueString() ?? (p.AsElementId()?.Value ?? -1).ToString(CultureInfo.InvariantCulture);
            default:
                return p.AsValueString() ?? "";
        }
    }

    /// <summary>Shortest round-trip form — full double precision, any locale.</summary>
    static string Number(double d) => d.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>The element's name, read defensively; "" when unreadable.</summary>
    internal static string SafeName(Element e)
    {
        // Reading the name can throw for some elements, so that case gives "" instead of failing
        // the element.
        try { return e.Name ?? ""; }
        catch (Exception) { return ""; }
    }

    static string CategoryName(Element e)
    {
        try { return e.Category?.Name ?? ""; } catch (Exception) { return ""; }
    }

    static string Fail(string reason, string message) =>
        "{\"type\":\"issueVerify\",\"ok\":false,\"reason\":" + Json.Str(reason) + ",\"message\":" + Json.Str(message) + "}";

    /// <summary>The payload: element references and parameter names, one per line.</summary>
    sealed class Request
    {
        public readonly List<Ref> Refs = new();
        public readonly List<string> Parameters = new();

        public static Request Parse(string payload)
        {
            // Removing CR lets CRLF and LF payloads split the same way.
            var lines = payload.Replace("\r", "").Split('\n');
            if (lines.Length == 0 || !lines[0].Trim().StartsWith("LANMETO-VERIFY", StringComparison.Ordinal))
                throw new InvalidOperationException("Doğrulama verisi tanınmadı / Verification data not recognised.");
            var r = new Request();
            var seenParameters = new HashSet<string>(StringComparer.Ordinal);
            var seenRefs = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in lines.Skip(1))
            {
                if (raw.Trim().Length == 0) continue;
                // A tab is the preferred separator, otherwise the first space. "P Fire Rating"
                // gives kind "P" and name "Fire Rating". "P\tMark\tx" gives "Mark", because text
                // after a second tab is dropped.
                var tab = raw.IndexOf('\t');
                if (tab < 0) tab = raw.IndexOf(' ');
                var kind = (tab < 0 ? raw : raw[..tab]).Trim();
                var rest = tab < 0 ? "" : raw[(tab + 1)..].Split('\t')[0].Trim();
                if (rest.Length == 0) continue;
                // Unknown kinds are ignored.
                switch (kind)
                {
                    case "P":
                        // Duplicates are dropped while first-seen order is kept.
                        if (seenParameters.Add(rest)) r.Parameters.Add(rest);
                        break;
                    case "E":
                        // The kind prefix keeps E and G separate, so the same id listed under both
                        // is verified twice.
                        if (seenRefs.Add("E\t" + rest)) r.Refs.Add(new Ref(false, rest));
                        break;
                    case "G":
                        if (seenRefs.Add("G\t" + rest)) r.Refs.Add(new Ref(true, rest));
                        break;
                }
            }
            return r;
        }
    }

    sealed class Ref
    {
        public readonly bool Ifc;
        public readonly string Id;
        public Ref(bool ifc, string id) { Ifc = ifc; Id = id; }
    }
}
