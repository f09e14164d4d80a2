// Stand-in for the BIM modeller's API: an open model, held in memory and saved back to its model file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        internal Document(Application application, string pathName, ModelFile model)
        {
            Application = application;
            PathName = pathName ?? "";
            Model = model;
            foreach (var element in model.Elements)
            {
                element.Document = this;
                Elements[element.Id] = element;
            }
        }

        internal ModelFile Model { get; }

        internal Dictionary<ElementId, Element> Elements { get; } = new Dictionary<ElementId, Element>();

        internal Transaction OpenTransaction { get; set; }

        internal HashSet<ElementId> BorrowedElements { get; } = new HashSet<ElementId>();

        internal HashSet<WorksetId> BorrowedWorksets { get; } = new HashSet<WorksetId>();

        public Application Application { get; }

        public string PathName { get; private set; }

        public string Title => PathName.Length == 0 ? "Project1" : Path.GetFileNameWithoutExtension(PathName);

        public bool IsWorkshared => Model.IsWorkshared;

        public bool IsDetached { get; internal set; }

        public bool IsModelInCloud => CloudModel != null;

        /// <summary>
        /// Always false in this stub, whereas the modeller gives true for a document that is loaded
        /// as a link into another model.
        /// </summary>
        public bool IsLinked => false;

        public bool IsModified { get; internal set; }

        public bool IsValidObject { get; private set; } = true;

        public bool IsModifiable => OpenTransaction != null;

        public ModelPath GetWorksharingCentralModelPath()
        {
            if (!IsWorkshared)
            {
                throw new InvalidOperationException("The document is not workshared: " + Title);
            }
            return ModelPathUtils.ConvertUserVisiblePathToModelPath(Model.CentralPath);
        }

        public Element GetElement(ElementId id) => id != null && Elements.TryGetValue(id, out var element) ? element : null;

        public WorksetTable GetWorksetTable() => new WorksetTable(this);

        public void Save()
        {
            if (PathName.Length == 0)
            {
                throw new InvalidOperationException("The document has never been saved; use SaveAs.");
            }
            write(PathName);
        }

        public void SaveAs(string path, SaveAsOptions options)
        {
            if (File.Exists(path) && !(options?.OverwriteExistingFile ?? false))
            {
                throw new IOException("The file already exists: " + path);
            }
            if (options?.WorksharingOptions?.SaveAsCentral == true)
            {
                Model.CentralPath = path;
            }
            Model.IsCloud = false; // a copy saved to a file is no cloud model
            write(path);
            PathName = path;
            CloudModel = null;
        }

        // Writes the local model to its central model (and back to the local file), giving back what the
        // session borrowed when the options say so.
        public void SynchronizeWithCentral(TransactWithCentralOptions transactOptions, SynchronizeWithCentralOptions options)
        {
            if (!IsWorkshared || IsDetached || string.IsNullOrEmpty(Model.CentralPath))
            {
                throw new InvalidOperationException("The document has no central model to synchronize with: " + Title);
            }
            if (IsModifiable)
            {
                throw new InvalidOperationException("The document has an open transaction: " + Title);
            }
            var central = Document.LocalPath(ModelPathUtils.ConvertUserVisiblePathToModelPath(Model.CentralPath));
            write(central);
            if (!string.Equals(Path.GetFullPath(central), Path.GetFullPath(PathName), StringComparison.OrdinalIgnoreCase))
            {
                Model.Write(PathName);
            }
            if (options?.RelinquishOptions?.RelinquishEverything == true)
            {
                BorrowedElements.Clear();
                BorrowedWorksets.Clear();
            }
            Application.WriteJournalComment("Synchronized with central " + central + (string.IsNullOrEmpty(options?.Comment) ? "" : ": " + options.Comment), true);
        }

        public void SaveCloudModel()
        {
            if (CloudModel == null)
            {
                throw new InvalidOperationException("The document is not a cloud model: " + Title);
            }
            write(PathName);
            CloudModel.Upload(PathName);
        }

        public bool Close(bool saveModified)
        {
            if (IsModifiable)
            {
                throw new InvalidOperationException("The document has an open transaction: " + Title);
            }
            if (saveModified && IsModified)
            {
                Save();
            }
            IsValidObject = false;
            Application.CloseDocument(this);
            return true;
        }

        // Writes a DWFx stand-in: a text file naming the exported views.
        public bool Export(string folder, string name, ViewSet views, DWFXExportOptions options)
        {
            Directory.CreateDirectory(folder);
            var lines = new List<string> { "DWFx export of " + Title };
            lines.AddRange(views.Cast<View>().Select(v => "View " + v.Id + ": " + v.Name));
            File.WriteAllLines(Path.Combine(folder, name), lines);
            return true;
        }

        // Writes one image stand-in per view: a text file named after the file path and the view.
        public void ExportImage(ImageExportOptions options)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(options.FilePath));
            Directory.CreateDirectory(folder);
            foreach (var id in options.ViewsAndSheets)
            {
                var view = GetElement(id) as View ?? throw new ArgumentException("Not a view: " + id);
                var file = Path.Combine(folder, Path.GetFileNameWithoutExtension(options.FilePath) + " - " + view.Name + ".jpg");
                File.WriteAllText(file, $"Image of view {view.Name} ({options.PixelSize} pixels, {options.ImageResolution})");
            }
        }

        internal void DeleteElement(ElementId id)
        {
            if (Elements.TryGetValue(id, out var element))
            {
                Elements.Remove(id);
                Model.Elements.Remove(element);
                IsModified = true;
            }
        }

        private void write(string path)
        {
            Model.Version = Application.VersionNumber;
            Model.Saves++;
            Model.Write(path);
            IsModified = false;
        }

        // The local file of a model path: a file, or a local copy of a model server's or a cloud model.
        internal static string LocalPath(ModelPath path)
        {
            if (path is CloudPath cloud)
            {
                return cloud.Fetch(); // a local copy of the cloud model (CloudPath.Models.cs)
            }
            if (path is FilePath)
            {
                return ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
            }
            if (path is ServerPath server)
            {
                return server.Fetch("2026"); // a local copy of the model server's model (ServerPath.Models.cs), of the stand-in's release
            }
            throw new Exceptions.RevitServerUnauthorizedException("The model cannot be reached from this session: " + path);
        }
    }

    public partial class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> _documents;

        internal DocumentSet(List<Document> documents) { _documents = documents; }

        public IEnumerator<Document> GetEnumerator() => _documents.ToList().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
