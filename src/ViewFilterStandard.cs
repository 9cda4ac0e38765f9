/*
 * Reads the document's parameter filters into JSON and checks or writes them against a standard
 * sent as a tab-separated payload. Read sorts the filters by name, turns each element filter into
 * a Node tree through ToNode, RuleNode and ParamKey, and writes it out with NodeJson. Any part
 * that cannot be expressed becomes an "unsupported" reason on that filter and does not stop the
 * whole read. Apply parses the payload into Def objects, builds Revit filters from their trees,
 * and compares each one by canonical string with the existing filter of the same name. It then
 * either only reports (preview) or writes inside one Transaction, with a SubTransaction for each
 * filter. Both entry points return a JSON string, and failures come back as ok:false objects from
 * Fail.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LanmeTo.Revit
{
    // Görünüm filtresi standardı: modeldeki filtreleri okur, standarda göre
    // karşılaştırır ve isteğe bağlı olarak eksik ya da farklı olanları yazar.
    // Yalnızca standardda tanımlı filtrelere dokunulur; kullanıcının kendi
    // filtreleri olduğu gibi duruyor.
    internal static class ViewFilterStandard
    {
        /// <summary>
        /// Returned both when no document is open and when the active document is a family
        /// document.
        /// </summary>
        private const string NoModel = "Açık bir proje modeli yok. / No project model is open.";
        /// <summary>
        /// Tolerance passed to every double rule built by Rule.
        /// </summary>
        private const double Epsilon = 1e-6;

        /// <summary>
        /// ActiveUIDocument is null when nothing is open, so that case reaches the overload as a
        /// null document and gives "noDocument".
        /// </summary>
        public static string Read(UIApplication ui)
        {
            return Read(ui.ActiveUIDocument?.Document, ui.Application.Language.ToString());
        }

        /// <summary>
        /// Reports every parameter filter as a JSON object. Any exception during collection or
        /// output turns the whole result into a "failed" error, so no partial filter list is
        /// returned.
        /// </summary>
        internal static string Read(Document doc, string language)
        {
            if (doc == null || doc.IsFamilyDocument)
            {
                return Fail("filterRead", "noDocument", NoModel);
            }

            try
            {
                var sb = new StringBuilder("{\"type\":\"filterRead\",\"ok\":true,\"document\":")
                    .Append(Json.Str(doc.Title))
                    .Append(",\"language\":").Append(Json.Str(language))
                    .Append(",\"filters\":[");
                // Tracks the first element so commas go only between entries.
                bool first = true;
                foreach (ParameterFilterElement f in Filters(doc))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(FilterJson(doc, f));
                }
                return sb.Append("]}").ToString();
            }
            catch (System.Exception ex)
            {
                return Fail("filterRead", "failed", ex.Message);
            }
        }

        /// <summary>
        /// Sorted case-insensitively by name so Read gives a stable order. Apply groups this same
        /// list by name, so the first of two names that differ only in case is the one matched.
        /// </summary>
        private static List<ParameterFilterElement> Filters(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .OrderBy(f => f.Name, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Tree form of a filter, shared by reading and applying. "rule" leaves use Param, Label,
        /// Op, Value and Text. "and" and "or" nodes use only Items. Text keeps the value as
        /// invariant-culture text, so it parses back the same way.
        /// </summary>
        private sealed class Node
        {
            public string Kind = "rule";                // rule | and | or
            public List<Node> Items = new List<Node>();
            public string Param = "";                   // param key
            public string Label = "";                   // param label
            public string Op = "";
            public string Value = "none";               // none | string | integer | double
            public string Text = "";
        }

        /// <summary>
        /// Thrown while converting a model filter that this tree cannot express. Its message
        /// becomes the "unsupported" reason in FilterJson.
        /// </summary>
        private sealed class Unsupported : System.Exception
        {
            public Unsupported(string reason) : base(reason) { }
        }

        /// <summary>
        /// One filter from the payload. Categories hold BuiltInCategory names, exactly as they were
        /// written in the payload.
        /// </summary>
        private sealed class Def
        {
            public string Name = "";
            public List<string> Categories = new List<string>();
            public Node Root;                           // null: kuralsız filtre
        }

        /// <summary>
        /// Each problem overwrites reason, so only the last one is reported. Example: an unknown
        /// category sets "category", and a following element-id rule changes it to "elementIdRule".
        /// Named categories are still listed, and a failed rule conversion leaves root as null.
        /// </summary>
        private static string FilterJson(Document doc, ParameterFilterElement f)
        {
            string reason = "";
            var categories = new List<string>();
            foreach (ElementId id in f.GetCategories())
            {
                string name = CategoryName(id);
                if (name == null) { reason = "category"; } else { categories.Add(name); }
            }

            Node root = null;
            try { root = ToNode(doc, f.GetElementFilter()); }
            catch (Unsupported ex) { reason = ex.Message; }
            catch (System.Exception) { reason = "rule"; }

            // Categories are sorted ordinally so the output does not depend on the order Revit
            // returns them in.
            var sb = new StringBuilder("{\"name\":").Append(Json.Str(f.Name))
                .Append(",\"categories\":[")
                .Append(string.Join(",", categories.OrderBy(c => c, System.StringComparer.Ordinal).Select(Json.Str)))
                .Append(']')
                .Append(",\"root\":");
            if (root == null) sb.Append("null");
            else NodeJson(root, sb);
            if (reason.Length > 0) sb.Append(",\"unsupported\":").Append(Json.Str(reason));
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Only built-in categories have negative ids. Non-negative ids, values outside the int
        /// range and values not defined in the enum give null. A valid id gives the enum name,
        /// which Apply parses back.
        /// </summary>
        private static string CategoryName(ElementId id)
        {
            long value = id.Value;
            if (value >= 0 || value < int.MinValue) return null;
            var cat = (BuiltInCategory)(int)value;
            return System.Enum.IsDefined(typeof(BuiltInCategory), cat) ? cat.ToString() : null;
        }

        /// <summary>
        /// A null filter means the filter has no rules and maps to a null root. An
        /// ElementParameterFilter with one rule becomes that rule node directly, and one with
        /// several rules becomes an "and" node. Any other filter type throws Unsupported("filter").
        /// </summary>
        private static Node ToNode(Document doc, ElementFilter filter)
        {
            if (filter == null) return null;
            if (filter is LogicalAndFilter and1) return Group("and", and1.GetFilters().Select(x => ToNode(doc, x)));
            if (filter is LogicalOrFilter or1) return Group("or", or1.GetFilters().Select(x => ToNode(doc, x)));
            if (filter is ElementParameterFilter pf)
            {
                var rules = pf.GetRules().Select(r => RuleNode(doc, r)).ToList();
                return rules.Count == 1 ? rules[0] : new Node { Kind = "and", Items = rules };
            }
            throw new Unsupported("filter");
        }

        private static Node Group(string kind, IEnumerable<Node> items)
        {
            // Drops null children produced by empty inner filters.
            return new Node { Kind = kind, Items = items.Where(n => n != null).ToList() };
        }

        /// <summary>
        /// An inverse rule is unwrapped and its inversion passed on. HasValue and HasNoValue simply
        /// swap. Example: the inverse of a numeric equals rule gives "notEquals", while the inverse
        /// of a numeric greater rule throws in Negate. Rule types other than string, integer and
        /// double are reported as "elementIdRule".
        /// </summary>
        private static Node RuleNode(Document doc, FilterRule rule)
        {
            bool inverted = false;
            if (rule is FilterInverseRule inv) { inverted = true; rule = inv.GetInnerRule(); }

            var node = new Node();
            var key = ParamKey(doc, rule.GetRuleParameter());
            node.Param = key.Item1; node.Label = key.Item2;

            if (rule is HasValueFilterRule) { node.Op = inverted ? "hasNoValue" : "hasValue"; node.Value = "none"; return node; }
            if (rule is HasNoValueFilterRule) { node.Op = inverted ? "hasValue" : "hasNoValue"; node.Value = "none"; return node; }

            if (rule is FilterStringRule s)
            {
                node.Op = StringOp(s.GetEvaluator(), inverted);
                node.Value = "string";
                node.Text = s.RuleString ?? "";
                return node;
            }
            if (rule is FilterIntegerRule i)
            {
                node.Op = NumericOp(i.GetEvaluator(), inverted);
                node.Value = "integer";
                node.Text = i.RuleValue.ToString(CultureInfo.InvariantCulture);
                return node;
            }
            if (rule is FilterDoubleRule d)
            {
                node.Op = NumericOp(d.GetEvaluator(), inverted);
                node.Value = "double";
                // The "R" format keeps enough digits to parse back to the same double.
                node.Text = d.RuleValue.ToString("R", CultureInfo.InvariantCulture);
                return node;
            }
            throw new Unsupported("elementIdRule");
        }

        private static string StringOp(FilterStringRuleEvaluator e, bool not)
        {
            string op;
            if (e is FilterStringEquals) op = "equals";
            else if (e is FilterStringContains) op = "contains";
            else if (e is FilterStringBeginsWith) op = "beginsWith";
            else if (e is FilterStringEndsWith) op = "endsWith";
            else if (e is FilterStringGreater) op = "greater";
            else if (e is FilterStringGreaterOrEqual) op = "greaterOrEqual";
            else if (e is FilterStringLess) op = "less";
            else if (e is FilterStringLessOrEqual) op = "lessOrEqual";
            else throw new Unsupported("operator");
            return not ? Negate(op) : op;
        }

        private static string NumericOp(FilterNumericRuleEvaluator e, bool not)
        {
            string op;
            if (e is FilterNumericEquals) op = "equals";
            else if (e is FilterNumericGreater) op = "greater";
            else if (e is FilterNumericGreaterOrEqual) op = "greaterOrEqual";
            else if (e is FilterNumericLess) op = "less";
            else if (e is FilterNumericLessOrEqual) op = "lessOrEqual";
            else throw new Unsupported("operator");
            return not ? Negate(op) : op;
        }

        /// <summary>
        /// Only these four operators have negated names that Rule can rebuild. Any other inverted
        /// operator is reported as unsupported.
        /// </summary>
        private static string Negate(string op)
        {
            switch (op)
            {
                case "equals": return "notEquals";
                case "contains": return "notContains";
                case "beginsWith": return "notBeginsWith";
                case "endsWith": return "notEndsWith";
                default: throw new Unsupported("operator");
            }
        }

        // key: bip:NAME | guid:GUID | name:AD
        private static System.ValueTuple<string, string> ParamKey(Document doc, ElementId id)
        {
            // Ids that are negative and within the int range are built-in parameters. Their key is
            // "bip:" plus the enum name. Any other id is looked up as an element: a shared
            // parameter is keyed by its GUID and any other parameter element by its name. ParamId
            // reverses these keys.
            long value = id.Value;
            if (value < 0 && value >= int.MinValue)
            {
                var bip = (BuiltInParameter)(int)value;
                if (!System.Enum.IsDefined(typeof(BuiltInParameter), bip)) throw new Unsupported("parameter");
                string label;
                // If no label can be found, the enum name is used as the label instead.
                try { label = LabelUtils.GetLabelFor(bip); } catch (System.Exception) { label = bip.ToString(); }
                return ("bip:" + bip, label);
            }
            Element e = doc.GetElement(id);
            if (e is SharedParameterElement sp) return ("guid:" + sp.GuidValue.ToString("D"), sp.Name);
            if (e is ParameterElement pe) return ("name:" + pe.Name, pe.Name);
            throw new Unsupported("parameter");
        }

        /// <summary>
        /// Rule fields are written flat, and group nodes recurse through their items in order. The
        /// label is written here but never compared.
        /// </summary>
        private static void NodeJson(Node n, StringBuilder sb)
        {
            if (n.Kind == "rule")
            {
                sb.Append("{\"kind\":\"rule\",\"param\":").Append(Json.Str(n.Param))
                  .Append(",\"paramLabel\":").Append(Json.Str(n.Label))
                  .Append(",\"op\":").Append(Json.Str(n.Op))
                  .Append(",\"value\":").Append(Json.Str(n.Value))
                  .Append(",\"text\":").Append(Json.Str(n.Text)).Append('}');
                return;
            }
            sb.Append("{\"kind\":").Append(Json.Str(n.Kind)).Append(",\"items\":[");
            for (int i = 0; i < n.Items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                NodeJson(n.Items[i], sb);
            }
            sb.Append("]}");
        }

        /// <summary>
        /// The active document is resolved here, and the payload is passed on unchanged.
        /// </summary>
        public static string Apply(UIApplication ui, string payload)
        {
            return Apply(ui.ActiveUIDocument?.Document, payload);
        }

        /// <summary>
        /// The payload is parsed first, so a malformed payload returns "badPayload" before the
        /// model is touched. Each Def then adds exactly one row. In preview mode no transaction is
        /// opened, yet statuses are still fully computed.
        /// </summary>
        internal static string Apply(Document doc, string payload)
        {
            if (doc == null || doc.IsFamilyDocument)
            {
                return Fail("filterApply", "noDocument", NoModel);
            }

            bool update;
            bool apply;
            List<Def> defs;
            try
            {
                // A null payload is treated as empty: no definitions and an ok result with no
                // rows.
                defs = Parse(payload ?? "", out apply, out update);
            }
            catch (System.Exception ex)
            {
                return Fail("filterApply", "badPayload", ex.Message);
            }

            var rows = new List<string>();
            int changed = 0;
            try
            {
                // Category id values that parameter filters accept. A category outside this set
                // counts as bad for its definition.
                var allApplicable = new HashSet<long>(ParameterFilterUtilities.GetAllFilterableCategories().Select(c => c.Value));
                // Names are matched case-insensitively, and for duplicate names the first filter
                // in the sorted list is kept.
                var existing = Filters(doc).GroupBy(f => f.Name, System.StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);

                Transaction transaction = null;
                // Only apply mode opens a transaction. Preview never changes the document.
                if (apply)
                {
                    transaction = new Transaction(doc, "LanmeTo: görünüm filtresi standardı");
                    transaction.Start();
                }
                try
                {
                    foreach (Def def in defs)
                    {
                        var diff = new List<string>();
                        string detail = "";

                        var catIds = new List<ElementId>();
                        string badCat = "";
                        // Valid categories are collected. For invalid ones only the last name is
                        // kept, and it is reported as the detail.
                        foreach (string c in def.Categories)
                        {
                            if (System.Enum.TryParse<BuiltInCategory>(c, out var bic) && allApplicable.Contains((long)bic))
                            {
                                catIds.Add(new ElementId(bic));
                            }
                            else { badCat = c; }
                        }

                        ElementFilter built = null;
                        string missing = "";
                        // Built even in preview so that missing parameters show up. Only
                        // MissingParameter is caught here; a FormatException from Rule ends the
                        // whole Apply in the outer catch.
                        try { built = def.Root == null ? null : Build(doc, def.Root); }
                        catch (MissingParameter ex) { missing = ex.Message; }

                        existing.TryGetValue(def.Name, out ParameterFilterElement target);

                        string status;
                        if (target != null)
                        {
                            // Unnamed current categories are dropped. Both sides are sorted
                            // ordinally, so order in the payload does not matter, but duplicate
                            // names in the payload do count.
                            var currentCats = target.GetCategories().Select(CategoryName).Where(n => n != null)
                                .OrderBy(n => n, System.StringComparer.Ordinal);
                            if (!currentCats.SequenceEqual(def.Categories.OrderBy(n => n, System.StringComparer.Ordinal),
                                System.StringComparer.Ordinal)) diff.Add("categories");

                            string current;
                            // "?" can never equal a Canon result, so an unreadable existing filter
                            // always counts as having different rules.
                            try { current = Canon(ToNode(doc, target.GetElementFilter())); }
                            catch (System.Exception) { current = "?"; }
                            // Compares canonical forms, so labels and tiny double differences do
                            // not count as changes.
                            if (current != Canon(def.Root)) diff.Add("rules");

                            status = diff.Count == 0 ? "same" : "different";
                        }
                        else
                        {
                            status = "missing";
                        }

                        // A missing filter is always written. A different one is written only when
                        // U was "1"; otherwise it is just reported as "different".
                        bool needsWrite = status == "missing" || (status == "different" && update);

                        // These checks run in this order and only when a write is needed. They
                        // override the status in preview too, so a preview shows what would block
                        // the write. The acceptability check runs only when there are rules.
                        if (needsWrite && badCat.Length > 0) { status = "noCategory"; detail = badCat; }
                        else if (needsWrite && missing.Length > 0) { status = "noParameter"; detail = missing; }
                        else if (needsWrite && built != null
                            && !ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(doc,
                                new HashSet<ElementId>(catIds), built))
                        {
                            status = "invalid";
                        }
                        else if (apply && needsWrite)
                        {
                            // Copied into a local variable for the lambda.
                            var t = target;
                            // Each write runs in its own subtransaction, so a failure rolls back
                            // only that filter, sets "failed" with the message, and lets the loop
                            // go on.
                            status = Sub(doc, () =>
                            {
                                if (t == null)
                                {
                                    // A definition without rules creates a filter without an
                                    // element filter. On update, the existing rules are cleared.
                                    if (built == null) ParameterFilterElement.Create(doc, def.Name, catIds);
                                    else ParameterFilterElement.Create(doc, def.Name, catIds, built);
                                }
                                else
                                {
                                    t.SetCategories(catIds);
                                    if (built != null) t.SetElementFilter(built);
                                    else t.ClearRules();
                                }
                            }, target == null ? "created" : "updated", out detail);
                        }

                        // Only real writes are counted, so in preview this stays zero.
                        if (status == "created" || status == "updated") changed++;
                        rows.Add(Row(def.Name, status, diff, detail));
                    }
                    // Committed once, after every definition has been handled.
                    transaction?.Commit();
                }
                finally
                {
                    transaction?.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                return Fail("filterApply", "failed", ex.Message);
            }

            // Mode, document, count of changes and one row for each definition, in payload order.
            return "{\"type\":\"filterApply\",\"ok\":true,\"mode\":" + Json.Str(apply ? "apply" : "preview")
                + ",\"document\":" + Json.Str(doc.Title)
                + ",\"changed\":" + changed.ToString(CultureInfo.InvariantCulture)
                + ",\"rows\":[" + string.Join(",", rows) + "]}";
        }

        /// <summary>
        /// Each line is split on tabs, and its first field names the record. M sets the mode, U the
        /// update flag, and F starts a filter with a name and comma-separated categories. N adds a
        /// group node and R a rule node, each with a depth. Lines with fewer than two fields,
        /// unknown record types, and N or R lines before any F are skipped.
        /// </summary>
        private static List<Def> Parse(string payload, out bool apply, out bool update)
        {
            apply = false;
            update = false;
            var defs = new List<Def>();
            Def current = null;
            var stack = new List<Node>();

            foreach (string line in payload.Split('\n'))
            {
                string[] f = line.TrimEnd('\r').Split('\t');
                if (f.Length < 2) continue;

                switch (f[0])
                {
                    // Only the exact word "apply" writes; any other mode is a preview. Update
                    // needs exactly "1".
                    case "M": apply = f[1].Trim() == "apply"; break;
                    case "U": update = f[1].Trim() == "1"; break;
                    case "F":
                        current = new Def { Name = f[1].Trim() };
                        if (f.Length >= 3)
                        {
                            current.Categories = f[2].Split(new[] { ',' },
                                System.StringSplitOptions.RemoveEmptyEntries)
                                .Select(s => s.Trim()).ToList();
                        }
                        defs.Add(current);
                        // Holds the open group nodes, where index d is the group that takes
                        // children at depth d+1. It is reset for each filter.
                        stack.Clear();
                        break;
                    case "N": case "R":
                        if (current == null) break;
                        // A depth that is not a number throws here and becomes "badPayload".
                        int depth = int.Parse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture);
                        Node n;
                        if (f[0] == "N")
                        {
                            // Any kind other than "or" becomes "and".
                            n = new Node { Kind = f.Length >= 3 && f[2].Trim() == "or" ? "or" : "and" };
                        }
                        else
                        {
                            // The rule value text is not trimmed, so spaces around string values
                            // are kept.
                            n = new Node
                            {
                                Param = f.Length > 2 ? f[2].Trim() : "",
                                Op = f.Length > 3 ? f[3].Trim() : "",
                                Value = f.Length > 4 ? f[4].Trim() : "none",
                                Text = f.Length > 5 ? f[5] : ""
                            };
                        }
                        // Example: N 0 or, R 1, N 1 and, R 2, R 1 gives or(rule, and(rule), rule).
                        // Each node first trims the stack back to its own depth, and each group is
                        // then pushed. Depth 0 replaces the root, and a depth deeper than the open
                        // groups throws.
                        if (depth == 0) current.Root = n;
                        else if (depth - 1 < stack.Count) stack[depth - 1].Items.Add(n);
                        else throw new System.FormatException("Kural ağacı bozuk. / The rule tree is malformed.");
                        if (stack.Count > depth) stack.RemoveRange(depth, stack.Count - depth);
                        if (n.Kind != "rule") stack.Add(n);
                        break;
                }
            }

            return defs;
        }

        /// <summary>
        /// Each rule becomes its own ElementParameterFilter. A group with a single item returns
        /// that item unwrapped, which matches how Canon collapses such groups.
        /// </summary>
        private static ElementFilter Build(Document doc, Node n)
        {
            if (n.Kind == "rule")
            {
                return new ElementParameterFilter(Rule(doc, n));
            }
            var items = n.Items.Select(x => Build(doc, x)).ToList();
            if (items.Count == 1) return items[0];
            return n.Kind == "or" ? new LogicalOrFilter(items) : (ElementFilter)new LogicalAndFilter(items);
        }

        /// <summary>
        /// hasValue and hasNoValue ignore the value kind and text. Any other operator is chosen by
        /// value kind, and an unknown pair throws a FormatException.
        /// </summary>
        private static FilterRule Rule(Document doc, Node n)
        {
            ElementId id = ParamId(doc, n.Param);

            if (n.Op == "hasValue") return ParameterFilterRuleFactory.CreateHasValueParameterRule(id);
            if (n.Op == "hasNoValue") return ParameterFilterRuleFactory.CreateHasNoValueParameterRule(id);

            switch (n.Value)
            {
                case "string":
                    switch (n.Op)
                    {
                        case "equals": return ParameterFilterRuleFactory.CreateEqualsRule(id, n.Text);
                        case "notEquals": return ParameterFilterRuleFactory.CreateNotEqualsRule(id, n.Text);
                        case "contains": return ParameterFilterRuleFactory.CreateContainsRule(id, n.Text);
                        case "notContains": return ParameterFilterRuleFactory.CreateNotContainsRule(id, n.Text);
                        case "beginsWith": return ParameterFilterRuleFactory.CreateBeginsWithRule(id, n.Text);
                        case "notBeginsWith": return ParameterFilterRuleFactory.CreateNotBeginsWithRule(id, n.Text);
                        case "endsWith": return ParameterFilterRuleFactory.CreateEndsWithRule(id, n.Text);
                        case "notEndsWith": return ParameterFilterRuleFactory.CreateNotEndsWithRule(id, n.Text);
                        case "greater": return ParameterFilterRuleFactory.CreateGreaterRule(id, n.Text);
                        case "greaterOrEqual": return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(id, n.Text);
                        case "less": return ParameterFilterRuleFactory.CreateLessRule(id, n.Text);
                        case "lessOrEqual": return ParameterFilterRuleFactory.CreateLessOrEqualRule(id, n.Text);
                        default: throw new System.FormatException($"Bilinmeyen karşılaştırma. / Unknown operator: {n.Op}");
                    }
                case "integer":
                    // The integer is parsed with the invariant culture, and text that does not
                    // parse or overflows throws.
                    int number = int.Parse(n.Text, NumberStyles.Integer, CultureInfo.InvariantCulture);
                    switch (n.Op)
                    {
                        case "equals": return ParameterFilterRuleFactory.CreateEqualsRule(id, number);
                        case "notEquals": return ParameterFilterRuleFactory.CreateNotEqualsRule(id, number);
                        case "greater": return ParameterFilterRuleFactory.CreateGreaterRule(id, number);
                        case "greaterOrEqual": return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(id, number);
                        case "less": return ParameterFilterRuleFactory.CreateLessRule(id, number);
                        case "lessOrEqual": return ParameterFilterRuleFactory.CreateLessOrEqualRule(id, number);
                        default: throw new System.FormatException($"Bilinmeyen karşılaştırma. / Unknown operator: {n.Op}");
                    }
                case "double":
                    double value = double.Parse(n.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
                    switch (n.Op)
                    {
                        case "equals": return ParameterFilterRuleFactory.CreateEqualsRule(id, value, Epsilon);
                        case "notEquals": return ParameterFilterRuleFactory.CreateNotEqualsRule(id, value, Epsilon);
                        case "greater": return ParameterFilterRuleFactory.CreateGreaterRule(id, value, Epsilon);
                        case "greaterOrEqual": return ParameterFilterRuleFactory.CreateGreaterOrEqualRule(id, value, Epsilon);
                        case "less": return ParameterFilterRuleFactory.CreateLessRule(id, value, Epsilon);
                        case "lessOrEqual": return ParameterFilterRuleFactory.CreateLessOrEqualRule(id, value, Epsilon);
                        default: throw new System.FormatException($"Bilinmeyen karşılaştırma. / Unknown operator: {n.Op}");
                    }
                default:
                    throw new System.FormatException($"Bilinmeyen değer türü. / Unknown value kind: {n.Value}");
            }
        }

        /// <summary>
        /// Reverses ParamKey. A "name:" key matches only non-shared parameter elements by exact
        /// ordinal name, taking the first match. A key that cannot be resolved throws
        /// MissingParameter, which Apply reports as "noParameter".
        /// </summary>
        private static ElementId ParamId(Document doc, string key)
        {
            if (key.StartsWith("bip:", System.StringComparison.Ordinal)
                && System.Enum.TryParse(key.Substring(4), out BuiltInParameter bip))
            {
                return new ElementId(bip);
            }
            if (key.StartsWith("guid:", System.StringComparison.Ordinal)
                && System.Guid.TryParse(key.Substring(5), out System.Guid guid))
            {
                var sp = SharedParameterElement.Lookup(doc, guid);
                if (sp != null) return sp.Id;
                throw new MissingParameter(key);
            }
            if (key.StartsWith("name:", System.StringComparison.Ordinal))
            {
                string name = key.Substring(5);
                // Ortak parametre zaten guid: olarak çözülüyor. name: son çıkış.
                var pe = new FilteredElementCollector(doc).OfClass(typeof(ParameterElement))
                    .Cast<ParameterElement>()
                    .FirstOrDefault(x => !(x is SharedParameterElement) && string.Equals(x.Name, name, System.StringComparison.Ordinal));
                if (pe != null) return pe.Id;
            }
            throw new MissingParameter(key);
        }

        /// <summary>
        /// Its message is the key that was not found, and it becomes the row detail.
        /// </summary>
        private sealed class MissingParameter : System.Exception
        {
            public MissingParameter(string key) : base(key) { }
        }

        /// <summary>
        /// Groups with one item collapse to their child, so and(x) compares equal to x. Rules
        /// become "param|op|value|text", without the label. Doubles are rounded to six decimals:
        /// "3.0000001" becomes "3", while "2.5" stays "2.5". Strings and integers are compared as
        /// written, and a null tree gives "-".
        /// </summary>
        private static string Canon(Node n)
        {
            if (n == null) return "-";
            if (n.Kind != "rule" && n.Items.Count == 1) return Canon(n.Items[0]);
            if (n.Kind != "rule") return n.Kind + "(" + string.Join(",", n.Items.Select(Canon)) + ")";

            string text = n.Text;
            if (n.Value == "double" && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                text = System.Math.Round(d, 6).ToString("0.######", CultureInfo.InvariantCulture);
            }
            return n.Param + "|" + n.Op + "|" + n.Value + "|" + text;
        }

        /// <summary>
        /// A subtransaction needs an open transaction, so this is called only in apply mode. It
        /// commits and returns ok on success. On any exception it rolls back, returns "failed" and
        /// puts the message in error.
        /// </summary>
        private static string Sub(Document doc, System.Action write, string ok, out string error)
        {
            error = "";
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    write();
                    sub.Commit();
                    return ok;
                }
                catch (System.Exception ex)
                {
                    sub.RollBack();
                    error = ex.Message;
                    return "failed";
                }
            }
        }

        /// <summary>
        /// One result row. diff names the parts that differ, and message carries the bad category,
        /// missing key or error text.
        /// </summary>
        private static string Row(string name, string status, List<string> diff, string message)
        {
            return "{\"name\":" + Json.Str(name)
                + ",\"status\":" + Json.Str(status)
                + ",\"diff\":[" + string.Join(",", diff.Select(Json.Str)) + "]"
                + ",\"message\":" + Json.Str(message) + "}";
        }

        /// <summary>
        /// Error object shared by Read and Apply. reason is a short code such as "noDocument",
        /// "badPayload" or "failed".
        /// </summary>
        private static string Fail(string type, string reason, string message)
        {
            return "{\"type\":" + Json.Str(type)
                + ",\"ok\":false,\"reason\":" + Json.Str(reason)
                + ",\"message\":" + Json.Str(message) + "}";
        }
    }
}
