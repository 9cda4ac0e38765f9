// A stand-in for Revit's API (RevitAPI.dll), written from the add-in's calls: exporting sheets and
// views to PDF and DWG and the model to Navisworks (each export writes real files into the given
// folder, describing what the model holds), the export options and setups, and model files on
// disk: saving a project, reading what a file is and opening it (with worksets open or closed).
using System.Text;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public partial class BaseExportOptions
    {
        /// <summary>The names of the export setups the model keeps.</summary>
        public static IList<string> GetPredefinedSetupNames(Document document) =>
            document.Elements.OfType<ExportDWGSettings>().Select(s => s.Name).ToList();
    }

    public partial class DWGExportOptions : BaseExportOptions
    {
        /// <summary>True: a sheet's views go into the sheet's own file rather than a file each.</summary>
        public bool MergedViews { get; set; }

        /// <summary>The options of the model's setup of that name; null when there is none.</summary>
        public static DWGExportOptions? GetPredefinedOptions(Document document, string setupName) =>
            document.Elements.OfType<ExportDWGSettings>().FirstOrDefault(s => s.Name == setupName)?.GetDWGExportOptions();
    }

    public partial class PDFExportOptions : BaseExportOptions
    {
        public bool Combine { get; set; }
        public string FileName { get; set; } = "";
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
    }

    public enum NavisworksCoordinates { Internal, Shared }
    public enum NavisworksParameters { None, Elements, All }
    public enum NavisworksExportScope { Model, View, SelectedElements }

    public partial class NavisworksExportOptions : BaseExportOptions
    {
        public NavisworksCoordinates Coordinates { get; set; } = NavisworksCoordinates.Shared;
        public bool ExportLinks { get; set; }
        public bool ExportRoomGeometry { get; set; } = true;
        public bool DivideFileIntoLevels { get; set; } = true;
        public NavisworksParameters Parameters { get; set; } = NavisworksParameters.All;
        public bool ExportElementIds { get; set; } = true;
        public bool ConvertElementProperties { get; set; }
        public NavisworksExportScope ExportScope { get; set; } = NavisworksExportScope.Model;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
    }

    public static partial class OptionalFunctionalityUtils
    {
        /// <summary>Whether this machine has the Navisworks exporter installed (set by the test, as by an installer).</summary>
        public static bool NavisworksExporterInstalled { get; set; } = true;
        public static bool IsNavisworksExporterAvailable() => NavisworksExporterInstalled;
    }

    public static partial class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new(path);
    }

    public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets, DetachAndDiscardWorksets, ClearTransmittedSaveAsNewCentral }
    public enum WorksetConfigurationOption { OpenAllWorksets, CloseAllWorksets, OpenLastViewed }

    public partial class WorksetConfiguration
    {
        public WorksetConfiguration(WorksetConfigurationOption option) { Option = option; }
        internal WorksetConfigurationOption Option { get; }
    }

    public partial class OpenOptions
    {
        private WorksetConfiguration worksets = new(WorksetConfigurationOption.OpenLastViewed);
        public bool Audit { get; set; }
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public void SetOpenWorksetsConfiguration(WorksetConfiguration config) => worksets = config;
        public WorksetConfiguration GetOpenWorksetsConfiguration() => worksets;
    }

    /// <summary>What a model file is, read from the file without opening it.</summary>
    public partial class BasicFileInfo
    {
        private BasicFileInfo(bool workshared) { IsWorkshared = workshared; }
        public bool IsWorkshared { get; }
        public static BasicFileInfo Extract(string file) => new(ModelFile.Read(file).Workshared);
    }

    public partial class Document
    {
        /// <summary>Writes the project to the file, which becomes its path.</summary>
        public void SaveAs(string filepath)
        {
            if (Open.Count > 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has an open transaction.");
            File.WriteAllText(filepath, ModelFile.Write(this), new UTF8Encoding(false));
            PathName = filepath;
            Title = Path.GetFileNameWithoutExtension(filepath);
            IsModified = false;
        }

        /// <summary>Prints the views (sheets among them) to PDF: one combined file, or one file a view.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            if (!Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException("The folder does not exist.");
            var views = viewIds.Select(GetElement).ToList();
            if (views.Count == 0 || views.Any(v => v is not View { CanBePrinted: true } || v is ViewSheet { IsPlaceholder: true })) return false;
            var pages = views.Cast<View>().ToList();
            if (options.Combine)
                Write(folder, (options.FileName.Length > 0 ? options.FileName : Title) + ".pdf", "%PDF-1.7", pages.Select(Label));
            else
                foreach (var v in pages) Write(folder, (options.FileName.Length > 0 ? options.FileName + "-" : "") + Label(v) + ".pdf", "%PDF-1.7", new[] { Label(v) });
            return true;
        }

        /// <summary>Writes a DWG a view; a sheet's views go into files of their own unless merged.</summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            if (!Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException("The folder does not exist.");
            var list = views.Select(GetElement).ToList();
            if (list.Count == 0 || list.Any(v => v is not View { IsTemplate: false } || v is ViewSheet { IsPlaceholder: true })) return false;
            foreach (View v in list)
            {
                var file = list.Count == 1 ? name : name + "-" + Label(v);
                var placed = v is ViewSheet s ? s.GetAllPlacedViews().Select(GetElement).OfType<View>().ToList() : new List<View>();
                Write(folder, file + ".dwg", "AC1032", new[] { Label(v) }.Concat(options.MergedViews ? placed.Select(Label) : Array.Empty<string>()));
                if (!options.MergedViews)
                    foreach (var p in placed) Write(folder, file + "-View-" + Label(p) + ".dwg", "AC1032", new[] { Label(p) });
            }
            return true;
        }

        /// <summary>Writes the model, or what a 3D view shows, as name.nwc; rooms only with their
        /// geometry asked for, the other options in the header line.</summary>
        public void Export(string folder, string name, NavisworksExportOptions options)
        {
            if (!OptionalFunctionalityUtils.IsNavisworksExporterAvailable())
                throw new Autodesk.Revit.Exceptions.OptionalFunctionalityNotAvailableException("The Navisworks exporter is not installed.");
            if (!Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException("The folder does not exist.");
            var items = new FilteredElementCollector(this).WhereElementIsNotElementType().WhereElementIsViewIndependent()
                .Where(e => e is not View && e.Category?.CategoryType == CategoryType.Model
                    && (options.ExportRoomGeometry || e.Category.BuiltInCategory != BuiltInCategory.OST_Rooms));
            if (options.ExportScope == NavisworksExportScope.View)
            {
                if (GetElement(options.ViewId) is not View3D { IsTemplate: false } view)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The view to export is not a 3D view.");
                items = items.Where(view.Shows);
            }
            Write(folder, name + ".nwc", "NWC " + options.Coordinates + " links=" + options.ExportLinks
                + " levels=" + options.DivideFileIntoLevels + " parameters=" + options.Parameters,
                items.Select(e => (options.ExportElementIds ? e.Id + "\t" : "") + e.Category!.Name + "\t" + e.Name));
        }

        /// <summary>Fills a newly opened document from its file.</summary>
        internal void Load(ModelFile file, OpenOptions options)
        {
            bool closed = options.GetOpenWorksetsConfiguration().Option == WorksetConfigurationOption.CloseAllWorksets;
            if (file.Workshared)
            {
                foreach (var w in file.Worksets) AddWorkset(w);
                IsDetached = options.DetachFromCentralOption != DetachFromCentralOption.DoNotDetach;
            }
            foreach (var (category, workset, name) in file.Elements)
            {
                if (file.Workshared && closed) continue;
                var e = new Element(this, category, name);
                if (file.Workshared) PutOnWorkset(e, new WorksetId(workset));
            }
            // Set last, so that the elements read keep the worksets the file gives them.
            IsWorkshared = file.Workshared;
        }

        private static string Label(View v) => v is ViewSheet s ? s.SheetNumber + " - " + s.Name : v.ViewType + " - " + v.Name;

        private static void Write(string folder, string file, string header, IEnumerable<string> lines) =>
            File.WriteAllText(Path.Combine(folder, file), header + "\n" + string.Join("\n", lines) + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// The stand-in's model file: whether it is workshared, its user worksets, and its model elements
    /// (category, workset, name). Opening rebuilds a document from it.
    /// </summary>
    internal sealed class ModelFile
    {
        private const string Mark = "Revit stand-in model 1";
        public bool Workshared;
        public readonly List<string> Worksets = new();
        public readonly List<(BuiltInCategory Category, int Workset, string Name)> Elements = new();

        public static string Write(Document doc)
        {
            var sb = new StringBuilder(Mark).Append('\n').Append("W\t").Append(doc.IsWorkshared ? '1' : '0').Append('\n');
            foreach (var w in doc.Worksets) sb.Append("S\t").Append(w.Name).Append('\n');
            foreach (var e in doc.Elements.Where(e => e is not ElementType && e is not View && !e.ViewSpecific && e.Category?.CategoryType == CategoryType.Model))
                sb.Append("E\t").Append(e.Category!.BuiltInCategory).Append('\t').Append(e.WorksetId.IntegerValue).Append('\t').Append(e.Name).Append('\n');
            return sb.ToString();
        }

        public static ModelFile Read(string path)
        {
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0] != Mark) throw new Autodesk.Revit.Exceptions.FileArgumentNotFoundException("The file is not a Revit model.");
            var file = new ModelFile();
            foreach (var f in lines.Skip(1).Select(l => l.Split('\t')))
            {
                if (f[0] == "W" && f.Length > 1) file.Workshared = f[1] == "1";
                else if (f[0] == "S" && f.Length > 1) file.Worksets.Add(f[1]);
                else if (f[0] == "E" && f.Length > 3) file.Elements.Add((Enum.Parse<BuiltInCategory>(f[1]), int.Parse(f[2]), f[3]));
            }
            return file;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>
        /// Opens a model file into the session. Elements on user worksets that open closed are not
        /// loaded; a detached copy keeps its worksets and no longer belongs to its central.
        /// </summary>
        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
        {
            var path = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
            if (!File.Exists(path)) throw new Autodesk.Revit.Exceptions.FileArgumentNotFoundException("The model file was not found.");
            var file = ModelFile.Read(path);
            var doc = new Document(this, Path.GetFileNameWithoutExtension(path)) { PathName = path };
            doc.Load(file, openOptions);
            return doc;
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class OptionalFunctionalityNotAvailableException : InvalidOperationException
    {
        public OptionalFunctionalityNotAvailableException(string message) : base(message) { }
    }

    public class FileArgumentNotFoundException : ArgumentException
    {
        public FileArgumentNotFoundException(string message) : base(message) { }
    }

}
