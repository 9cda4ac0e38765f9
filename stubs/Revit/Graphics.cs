// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: colours, fill
// patterns, per-element graphic overrides in a view, name rules, renaming worksets, and the end
// state of a sub-transaction. Values come from the model the test built.
using System.Reflection;

namespace Autodesk.Revit.DB
{
    /// <summary>An RGB colour; the invalid colour stands for "not overridden".</summary>
    public partial class Color
    {
        public static Color InvalidColorValue { get; } = new();
        private Color() { IsValid = false; }
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; }
    }

    public partial class FillPattern
    {
        public FillPattern(string name, bool isSolidFill) { Name = name; IsSolidFill = isSolidFill; }
        public string Name { get; }
        public bool IsSolidFill { get; }
    }

    /// <summary>A fill pattern of the model, as the host has it.</summary>
    public partial class FillPatternElement : Element
    {
        private readonly FillPattern pattern;
        public FillPatternElement(Document document, string name, bool isSolidFill) : base(document, BuiltInCategory.INVALID, name)
        { pattern = new FillPattern(name, isSolidFill); }
        public FillPattern GetFillPattern() => pattern;
    }

    /// <summary>How a view draws one element. New settings override nothing.</summary>
    public partial class OverrideGraphicSettings
    {
        private Color projectionLineColor = Color.InvalidColorValue;
        private Color cutLineColor = Color.InvalidColorValue;
        private ElementId surfaceForegroundPatternId = ElementId.InvalidElementId;
        private Color surfaceForegroundPatternColor = Color.InvalidColorValue;
        private ElementId cutForegroundPatternId = ElementId.InvalidElementId;
        private Color cutForegroundPatternColor = Color.InvalidColorValue;

        public OverrideGraphicSettings() { }

        /// <summary>A copy; later changes to either do not reach the other.</summary>
        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            foreach (var f in typeof(OverrideGraphicSettings).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                f.SetValue(this, f.GetValue(other));
        }

        public Color ProjectionLineColor => projectionLineColor;
        public Color CutLineColor => cutLineColor;
        public ElementId SurfaceForegroundPatternId => surfaceForegroundPatternId;
        public Color SurfaceForegroundPatternColor => surfaceForegroundPatternColor;
        public ElementId CutForegroundPatternId => cutForegroundPatternId;
        public Color CutForegroundPatternColor => cutForegroundPatternColor;

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { projectionLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { cutLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { surfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { surfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { cutForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { cutForegroundPatternColor = color; return this; }
    }

    public partial class View
    {
        // Settings are stored as copies and handed out as copies, so the map alone holds the state
        // and a rollback puts it back.
        internal readonly Dictionary<ElementId, OverrideGraphicSettings> ElementOverrides = new();

        /// <summary>Views that draw the model take overrides; sheets, schedules, browsers and renderings do not.</summary>
        public bool AreGraphicsOverridesAllowed() => ViewType is ViewType.FloorPlan or ViewType.EngineeringPlan or ViewType.AreaPlan
            or ViewType.CeilingPlan or ViewType.Elevation or ViewType.Section or ViewType.Detail or ViewType.ThreeD
            or ViewType.DraftingView or ViewType.Legend or ViewType.Walkthrough;

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            ElementOverrides.TryGetValue(elementId, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrides)
        {
            Document.Changing();
            if (!AreGraphicsOverridesAllowed())
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view does not allow graphic overrides.");
            if (Document.GetElement(elementId) is null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            ElementOverrides[elementId] = new OverrideGraphicSettings(overrides);
        }
    }

    public static partial class NamingUtils
    {
        /// <summary>Revit refuses names with these characters or with control characters.</summary>
        public static bool IsValidName(string name) =>
            !string.IsNullOrEmpty(name) && name.All(c => !char.IsControl(c) && "{}[]|;<>?`~\\".IndexOf(c) < 0);
    }

    public partial class WorksetTable
    {
        /// <summary>Renames a user workset by putting a renamed one in its place.</summary>
        public static void RenameWorkset(Document document, WorksetId worksetId, string name)
        {
            document.Changing();
            int i = document.Worksets.FindIndex(w => w.Id == worksetId);
            if (i < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No such workset.");
            if (!NamingUtils.IsValidName(name) || name.Trim().Length == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is not valid.");
            if (document.Worksets.Any(w => w.Id != worksetId && string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The workset name is in use.");
            var old = document.Worksets[i];
            document.Worksets[i] = new Workset(old.Id, name, old.Kind) { Owner = old.Owner };
        }
    }

    public partial class SubTransaction
    {
        public bool HasEnded() => status is TransactionStatus.Committed or TransactionStatus.RolledBack;
    }
}
