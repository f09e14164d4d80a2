// Stand-in for the BIM modeller's API: the application (session) object: its release, journal, user
// and open documents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private readonly List<Document> _documents = new List<Document>();

        // Host side: a session that writes its journal to the given file.
        public Application(string journalFile)
        {
            RecordingJournalFilename = Path.GetFullPath(journalFile);
            Directory.CreateDirectory(Path.GetDirectoryName(RecordingJournalFilename));
            File.AppendAllText(RecordingJournalFilename, "' Journal of the BIM modeller stand-in, started " + DateTime.Now.ToString("s") + Environment.NewLine);
        }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        /// <summary>
        /// A fixed release here, unlike Revit, where this reports the release of the running
        /// session.
        /// </summary>
        public string VersionNumber => "2026";

        public string RecordingJournalFilename { get; }

        // The user signed in to the cloud services: the stand-in session is signed in as the machine's user.
        public string LoginUserId => Environment.UserName;

        /// <summary>
        /// The machine's user name in this stub, unlike Revit, which gives the user name set in its
        /// options.
        /// </summary>
        public string Username => Environment.UserName;

        // The model-server accelerator of the session; the stand-in uses none.
        public string CurrentRevitServerAccelerator => "";

        public DocumentSet Documents => new DocumentSet(_documents);

        // The document shown in the UI.
        internal Document ActiveDocument { get; set; }

        // The add-ins the host has loaded.
        internal List<UI.IExternalApplication> LoadedApplications { get; } = new List<UI.IExternalApplication>();

        public void WriteJournalComment(string comment, bool timeStamp)
        {
            var prefix = timeStamp ? "' " + DateTime.Now.ToString("HH:mm:ss.fff") + " " : "' ";
            lock (_documents)
            {
                File.AppendAllText(RecordingJournalFilename, prefix + comment + Environment.NewLine);
            }
        }

        public Document OpenDocumentFile(string path) => OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(path), new OpenOptions());

        public Document OpenDocumentFile(ModelPath path, OpenOptions options)
        {
            var file = Path.GetFullPath(Document.LocalPath(path));
            var open = _documents.FirstOrDefault(d => d.PathName.Length > 0 && string.Equals(Path.GetFullPath(d.PathName), file, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                return open;
            }

            var model = ModelFile.Read(file);
            if (string.CompareOrdinal(model.Version, VersionNumber) > 0)
            {
                throw new InvalidOperationException($"The model was saved by a later version ({model.Version}) than this session ({VersionNumber}): {file}");
            }
            var detached = model.IsWorkshared && options.DetachFromCentralOption != DetachFromCentralOption.DoNotDetach;
            if (model.IsWorkshared && options.DetachFromCentralOption == DetachFromCentralOption.DetachAndDiscardWorksets)
            {
                model.IsWorkshared = false;
                model.Worksets.Clear();
            }
            if (options.WorksetConfiguration != null)
            {
                foreach (var workset in model.Worksets)
                {
                    workset.IsOpen = options.WorksetConfiguration.Opens(workset);
                }
            }

            var document = new Document(this, file, model) { IsDetached = detached, CloudModel = path as CloudPath };
            _documents.Add(document);
            WriteJournalComment("Opened " + file + (detached ? " (detached)" : ""), true);
            processFailures(document, "Open", model.Failures);
            return document;
        }

        /// <summary>
        /// The unit system argument is ignored here, unlike Revit, which sets the new project's
        /// units from it.
        /// </summary>
        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            var model = new ModelFile { Version = VersionNumber };
            model.Elements.AddRange(ViewFamilyType.NewProjectTypes());
            var document = new Document(this, "", model);
            _documents.Add(document);
            ActiveDocument = document;
            return document;
        }

        public void CopyModel(ModelPath source, string destination, bool overwrite)
        {
            File.Copy(Document.LocalPath(source), destination, overwrite);
        }

        internal void CloseDocument(Document document)
        {
            _documents.Remove(document);
            if (ActiveDocument == document)
            {
                ActiveDocument = _documents.LastOrDefault();
            }
        }

        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);

        // Hands the failures that the model file records to the failure processors, as the modeller does on open.
        private void processFailures(Document document, string transactionName, IEnumerable<XElement> failures)
        {
            var messages = failures.Select(f => new FailureMessageAccessor(
                (FailureSeverity)Enum.Parse(typeof(FailureSeverity), (string)f.Attribute("severity") ?? "Warning", true),
                new FailureDefinitionId(Guid.TryParse((string)f.Attribute("guid"), out var guid) ? guid : Guid.Empty),
                (string)f.Attribute("description") ?? "",
                ((string)f.Attribute("resolutions") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(r => (FailureResolutionType)Enum.Parse(typeof(FailureResolutionType), r.Trim(), true)).ToList(),
                ((string)f.Attribute("elements") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(e => new ElementId(long.Parse(e.Trim()))).ToList())).ToList();
            if (messages.Count == 0)
            {
                return;
            }
            var accessor = new FailuresAccessor(document, transactionName, messages);
            FailuresProcessing?.Invoke(this, new FailuresProcessingEventArgs(accessor));
            foreach (var left in accessor.Remaining)
            {
                WriteJournalComment($"Unresolved {left.GetSeverity()}: {left.GetDescriptionText()}", true);
            }
        }
    }
}
