// A stand-in for Revit's API (RevitAPI.dll and RevitAPIUI.dll), written from the add-in's calls:
// the central model of a workshared document, synchronizing with central (its options and the lock
// callback), and the application events an add-in subscribes to at start-up. Events are raised
// where Revit raises them: the sync events around SynchronizeWithCentral, DocumentOpened when a
// model is opened, the family events around LoadFamily (see Families.cs).
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string SubVersionNumber { get; set; } = "2025.0";

        internal event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;
        internal event EventHandler<DocumentSynchronizingWithCentralEventArgs>? DocumentSynchronizingWithCentral;
        internal event EventHandler<DocumentSynchronizedWithCentralEventArgs>? DocumentSynchronizedWithCentral;
        internal event EventHandler<FamilyLoadingIntoDocumentEventArgs>? FamilyLoadingIntoDocument;
        internal event EventHandler<FamilyLoadedIntoDocumentEventArgs>? FamilyLoadedIntoDocument;

        /// <summary>The user opens a model from disk: it joins the session and DocumentOpened is raised.</summary>
        public void Open(Document document)
        {
            Documents.Insert(document);
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document, RevitAPIEventStatus.Succeeded));
        }

        internal void Raise(DocumentSynchronizingWithCentralEventArgs e) => DocumentSynchronizingWithCentral?.Invoke(this, e);
        internal void Raise(DocumentSynchronizedWithCentralEventArgs e) => DocumentSynchronizedWithCentral?.Invoke(this, e);
        internal void Raise(FamilyLoadingIntoDocumentEventArgs e) => FamilyLoadingIntoDocument?.Invoke(this, e);
        internal void Raise(FamilyLoadedIntoDocumentEventArgs e) => FamilyLoadedIntoDocument?.Invoke(this, e);
    }

    /// <summary>The session as an add-in sees it at start-up: the application's events.</summary>
    public partial class ControlledApplication
    {
        private readonly Application application;
        internal ControlledApplication(Application application) { this.application = application; }

        public string SubVersionNumber => application.SubVersionNumber;

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened
        { add => application.DocumentOpened += value; remove => application.DocumentOpened -= value; }
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral
        { add => application.DocumentSynchronizingWithCentral += value; remove => application.DocumentSynchronizingWithCentral -= value; }
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral
        { add => application.DocumentSynchronizedWithCentral += value; remove => application.DocumentSynchronizedWithCentral -= value; }
        public event EventHandler<FamilyLoadingIntoDocumentEventArgs> FamilyLoadingIntoDocument
        { add => application.FamilyLoadingIntoDocument += value; remove => application.FamilyLoadingIntoDocument -= value; }
        public event EventHandler<FamilyLoadedIntoDocumentEventArgs> FamilyLoadedIntoDocument
        { add => application.FamilyLoadedIntoDocument += value; remove => application.FamilyLoadedIntoDocument -= value; }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;

    /// <summary>What Revit hands an external application at start-up.</summary>
    public partial class UIControlledApplication
    {
        public UIControlledApplication(Application application) { ControlledApplication = new ControlledApplication(application); }
        public ControlledApplication ControlledApplication { get; }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public partial class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document document, RevitAPIEventStatus status) { Document = document; Status = status; }
        public Document Document { get; }
        public RevitAPIEventStatus Status { get; }
    }

    public partial class DocumentSynchronizingWithCentralEventArgs : EventArgs
    {
        internal DocumentSynchronizingWithCentralEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentSynchronizedWithCentralEventArgs : EventArgs
    {
        internal DocumentSynchronizedWithCentralEventArgs(Document document, RevitAPIEventStatus status) { Document = document; Status = status; }
        public Document Document { get; }
        public RevitAPIEventStatus Status { get; }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.Events;

    /// <summary>A path to a model, as Revit passes it between its worksharing calls.</summary>
    public partial class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
    }

    public static partial class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }

    public interface ICentralLockedCallback
    {
        bool ShouldWaitForLockAvailability();
    }

    public partial class TransactWithCentralOptions
    {
        private ICentralLockedCallback? callback;
        public void SetLockCallback(ICentralLockedCallback lockCallback) => callback = lockCallback;
        public ICentralLockedCallback? GetLockCallback() => callback;
    }

    public partial class RelinquishOptions
    {
        public RelinquishOptions(bool relinquishEverything) { RelinquishEverything = relinquishEverything; }
        public bool RelinquishEverything { get; }
    }

    public partial class SynchronizeWithCentralOptions
    {
        private RelinquishOptions relinquish = new(false);
        public bool SaveLocalBefore { get; set; } = true;
        public bool SaveLocalAfter { get; set; } = true;
        public bool Compact { get; set; }
        public string Comment { get; set; } = "";
        public void SetRelinquishOptions(RelinquishOptions options) => relinquish = options;
        public RelinquishOptions GetRelinquishOptions() => relinquish;
    }

    public partial class Document
    {
        /// <summary>
        /// The central file of a local copy, as the host knows it. A workshared model without one
        /// is its own central (the file worksharing was enabled on).
        /// </summary>
        public string? CentralPathName { get; set; }

        /// <summary>Set by the host while another user's synchronization holds the central.</summary>
        public bool CentralLocked { get; set; }

        public ModelPath? GetWorksharingCentralModelPath()
        {
            if (!IsWorkshared) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
            var path = CentralPathName ?? PathName;
            return string.IsNullOrEmpty(path) ? null : new ModelPath(path);
        }

        /// <summary>
        /// Sends this copy's changes to central and takes the others'. Raises Synchronizing before
        /// and Synchronized after, also when the central is locked and the callback does not wait.
        /// </summary>
        public void SynchronizeWithCentral(TransactWithCentralOptions transactOptions, SynchronizeWithCentralOptions syncOptions)
        {
            if (!IsWorkshared || IsDetached)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not a workshared local copy.");
            if (Open.Count > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has an open transaction.");
            Application.Raise(new DocumentSynchronizingWithCentralEventArgs(this));
            // Without a callback Revit waits for the lock; the callback can say not to.
            if (CentralLocked && transactOptions.GetLockCallback()?.ShouldWaitForLockAvailability() == false)
            {
                Application.Raise(new DocumentSynchronizedWithCentralEventArgs(this, RevitAPIEventStatus.Failed));
                throw new Autodesk.Revit.Exceptions.CentralModelContentionException("The central model is locked by another synchronization.");
            }
            // Waiting ends when the other user's synchronization lets go of the central.
            CentralLocked = false;
            if (syncOptions.GetRelinquishOptions().RelinquishEverything)
                foreach (var p in Elements.SelectMany(e => e.Params).Where(p => p.Definition.BuiltInParameter == BuiltInParameter.EDITED_BY).ToList())
                    if (p.AsString() == Application.Username) p.Relinquish();
            if (syncOptions.SaveLocalAfter) IsModified = false;
            Application.Raise(new DocumentSynchronizedWithCentralEventArgs(this, RevitAPIEventStatus.Succeeded));
        }
    }

    public partial class Parameter
    {
        // Relinquishing clears the owner outside any transaction, as the central does.
        internal void Relinquish() => value = "";
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class CentralModelContentionException : ApplicationException
    {
        public CentralModelContentionException(string message) : base(message) { }
    }
}
