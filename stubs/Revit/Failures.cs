// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: warnings and the
// failure handling of a transaction. A warning posted inside a transaction goes to the transaction's
// preprocessor at Commit; what is left stays on the document's warning list, and an error left
// rolls the transaction back. Another add-in's updater runs at each commit (the stand-in keeps no
// triggers) and may post failures of its own.
namespace Autodesk.Revit.DB;

public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }

public partial class FailureDefinitionId
{
    public FailureDefinitionId(Guid guid) { Guid = guid; }
    public Guid Guid { get; }
}

/// <summary>A warning or error about some elements.</summary>
public partial class FailureMessage
{
    private readonly List<ElementId> failing = new();

    public FailureMessage(FailureDefinitionId id) { Id = id; }
    internal FailureDefinitionId Id { get; }
    public string Description { get; set; } = "";
    public FailureSeverity Severity { get; set; } = FailureSeverity.Warning;

    public FailureMessage SetFailingElements(ICollection<ElementId> ids) { failing.Clear(); failing.AddRange(ids); return this; }
    public FailureMessage SetFailingElement(ElementId id) => SetFailingElements(new[] { id });
    public ICollection<ElementId> GetFailingElements() => failing.ToList();
    public FailureDefinitionId GetFailureDefinitionId() => Id;
    public FailureSeverity GetSeverity() => Severity;
    public string GetDescriptionText() => Description;
}

public partial class FailureMessageAccessor
{
    internal FailureMessageAccessor(FailureMessage message) { Message = message; }
    internal FailureMessage Message { get; }
    public FailureSeverity GetSeverity() => Message.Severity;
    public string GetDescriptionText() => Message.Description;
    public FailureDefinitionId GetFailureDefinitionId() => Message.Id;
    public ICollection<ElementId> GetFailingElementIds() => Message.GetFailingElements();
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public partial class FailuresAccessor
{
    private readonly Document document;
    internal FailuresAccessor(Document document) { this.document = document; }
    public Document GetDocument() => document;
    public IList<FailureMessageAccessor> GetFailureMessages() => document.PendingFailures.Select(m => new FailureMessageAccessor(m)).ToList();
    public void DeleteWarning(FailureMessageAccessor message)
    {
        if (message.GetSeverity() != FailureSeverity.Warning)
            throw new Autodesk.Revit.Exceptions.ArgumentException("Only a warning can be deleted.");
        document.PendingFailures.Remove(message.Message);
    }
    public void DeleteAllWarnings() => document.PendingFailures.RemoveAll(m => m.Severity == FailureSeverity.Warning);
}

public partial class FailureHandlingOptions
{
    private IFailuresPreprocessor? preprocessor;
    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor value) { preprocessor = value; return this; }
    public IFailuresPreprocessor? GetFailuresPreprocessor() => preprocessor;
    public FailureHandlingOptions SetClearAfterRollback(bool value) => this;
    public FailureHandlingOptions SetForcedModalHandling(bool value) => this;
}

public partial class Document
{
    internal readonly List<FailureMessage> PendingFailures = new();
    internal readonly List<FailureMessage> Warnings = new();
    internal readonly List<IUpdater> Updaters = new();

    /// <summary>Posts a failure in the open transaction; Commit hands it to the preprocessor.</summary>
    public void PostFailure(FailureMessage message)
    {
        Changing();
        PendingFailures.Add(message);
    }

    public IList<FailureMessage> GetWarnings() =>
        Warnings.Where(w => w.GetFailingElements().All(id => GetElement(id) is not null)).ToList();
}

public interface IUpdater
{
    void Execute(UpdaterData data);
}

public partial class UpdaterData
{
    private readonly Document document;
    internal UpdaterData(Document document) { this.document = document; }
    public Document GetDocument() => document;
}

public static partial class UpdaterRegistry
{
    public static void RegisterUpdater(IUpdater updater, Document document) => document.Updaters.Add(updater);
}
