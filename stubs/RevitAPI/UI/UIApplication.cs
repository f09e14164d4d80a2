// Stand-in for the BIM modeller's API: the running session with its UI: the active document, the
// loaded add-ins, posted commands.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public UIApplication(Application application) { Application = application; }

        public Application Application { get; internal set; }

        public UIDocument ActiveUIDocument => Application.ActiveDocument == null ? null : new UIDocument(Application.ActiveDocument);

        public ExternalApplicationArray LoadedApplications => new ExternalApplicationArray(Application.LoadedApplications);

        // Host side: the commands posted since the host last looked.
        public static Queue<RevitCommandId> PostedCommands { get; } = new Queue<RevitCommandId>();

        public UIDocument OpenAndActivateDocument(string path)
        {
            var document = Application.OpenDocumentFile(path);
            Application.ActiveDocument = document;
            return new UIDocument(document);
        }

        public UIDocument OpenAndActivateDocument(ModelPath path, OpenOptions options, bool detachAndPrompt, IOpenFromCloudCallback callback)
        {
            // Unlike Revit, which uses detachAndPrompt and the callback when opening a workshared
            // or cloud model, this stub ignores both.
            var document = Application.OpenDocumentFile(path, options);
            Application.ActiveDocument = document;
            return new UIDocument(document);
        }

        public bool CanPostCommand(RevitCommandId commandId) => commandId != null;

        public void PostCommand(RevitCommandId commandId)
        {
            lock (PostedCommands)
            {
                // Revit runs a posted command once control returns from the API call. Here nothing
                // runs it: it only waits in the queue for the host.
                PostedCommands.Enqueue(commandId);
            }
        }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }

        // The stand-in draws nothing: showing elements and refreshing the view only check what they are handed.
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            foreach (var id in elementIds)
            {
                if (Document.GetElement(id) == null)
                {
                    throw new ArgumentException("No such element in " + Document.Title + ": " + id);
                }
            }
        }

        public void RefreshActiveView()
        {
        }
    }

    public partial class ExternalApplicationArray : IEnumerable<IExternalApplication>
    {
        private readonly List<IExternalApplication> _applications;

        internal ExternalApplicationArray(List<IExternalApplication> applications) { _applications = applications; }

        public int Size => _applications.Count;

        public IEnumerator<IExternalApplication> GetEnumerator() => _applications.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum PostableCommand { ExitRevit }

    public partial class RevitCommandId
    {
        private RevitCommandId(string name) { Name = name; }

        public string Name { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId("ID_APP_" + command.ToString().ToUpperInvariant());
    }
}
