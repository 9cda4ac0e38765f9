// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: what the model clean-up,
// model health, warning, duplicate wall and datum pin tools read and change (purgeable elements,
// templates and filters in use, warnings, worksets deletion, groups...). Plain in-memory model state.
namespace Autodesk.Revit.DB;

public partial class FailureMessage
{
    private readonly List<ElementId> additional = new();

    /// <summary>Elements the warning names beside the failing ones.</summary>
    public FailureMessage SetAdditionalElements(ICollection<ElementId> ids) { additional.Clear(); additional.AddRange(ids); return this; }
    public ICollection<ElementId> GetAdditionalElements() => additional.ToList();
}

/// <summary>Revit's own failure definitions, grouped by what fails; the ids are the stand-in's own.</summary>
public static partial class BuiltInFailures
{
    public static partial class OverlapFailures
    {
        public static FailureDefinitionId WallsOverlap { get; } = new(new Guid("db3d86a8-f1f1-4b51-9304-fff209cdc520"));
        public static FailureDefinitionId DuplicateInstances { get; } = new(new Guid("173bc724-9890-4423-ae74-64f0f6fa90c1"));
    }

    public static partial class RoomFailures
    {
        public static FailureDefinitionId RoomNotEnclosed { get; } = new(new Guid("89729b2e-6a1a-4fce-b911-b5cfbfde9865"));
    }
}
