// Stand-in for the BIM modeller's API: the links (external file references) of a model file, read and
// rewritten without opening the model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ExternalFileReferenceType { RevitLink, CADLink, DWFMarkup, Decal, KeynoteTable, AssemblyCodeTable, RevitRegionLink, DecalReference, IndependentPointCloud, EmbeddedCADFormat, InPlaceFamily, RasterImage, SchedulingFile }

    public enum PathType { Relative, Absolute, Server, Cloud }

    public enum LinkedFileStatus { Invalid, Loaded, NotFound, Unloaded, Unknown, LocallyUnloaded, ReferenceChanged }

    public partial class ExternalFileReference
    {
        private readonly ElementId _id;
        private readonly LinkedFileStatus _status;
        private readonly string _modelFolder;

        internal ExternalFileReference(ElementId id, ExternalFileReferenceType type, string path, PathType pathType, LinkedFileStatus status, string modelFolder)
        {
            _id = id;
            ExternalFileReferenceType = type;
            StoredPath = path;
            PathType = pathType;
            _status = status;
            _modelFolder = modelFolder;
        }

        public ExternalFileReferenceType ExternalFileReferenceType { get; }

        public PathType PathType { get; }

        // The path as the model stores it (relative paths stay relative).
        internal string StoredPath { get; }

        public ModelPath GetPath() => ModelPathUtils.ConvertUserVisiblePathToModelPath(StoredPath);

        public ModelPath GetAbsolutePath()
        {
            if (PathType == PathType.Relative && !Path.IsPathRooted(StoredPath))
            {
                return new FilePath(Path.GetFullPath(Path.Combine(_modelFolder, StoredPath)));
            }
            return GetPath();
        }

        public LinkedFileStatus GetLinkedFileStatus() => _status;

        public ElementId GetReferencingId() => _id;
    }

    public partial class TransmissionData
    {
        private readonly ModelFile _model;
        private readonly string _modelFolder;
        private readonly Dictionary<ElementId, ExternalFileReference> _desired;

        private TransmissionData(ModelFile model, string file)
        {
            _model = model;
            _modelFolder = Path.GetDirectoryName(Path.GetFullPath(file));
            _desired = model.Links.ToDictionary(l => l.GetReferencingId());
            IsTransmitted = model.IsTransmitted;
        }

        public bool IsTransmitted { get; set; }

        public static TransmissionData ReadTransmissionData(ModelPath path)
        {
            var file = Document.LocalPath(path);
            return new TransmissionData(ModelFile.Read(file), file);
        }

        // True when the model file was marked as transmitted (copied away from its project with its links).
        public static bool IsDocumentTransmitted(ModelPath path) => ModelFile.Read(Document.LocalPath(path)).IsTransmitted;

        /// <summary>
        /// UserData is never written to the model file, so the note is lost: transmission data read
        /// from the file again has an empty UserData. The Revit API stores that note in the file
        /// along with the links.
        /// </summary>
        public static void WriteTransmissionData(ModelPath path, TransmissionData data)
        {
            var file = Document.LocalPath(path);
            var model = ModelFile.Read(file);
            model.Links.Clear();
            model.Links.AddRange(data._model.Links.Select(l => data._desired[l.GetReferencingId()]));
            model.IsTransmitted = data.IsTransmitted;
            model.Write(file);
        }

        public ICollection<ElementId> GetAllExternalFileReferenceIds() => _model.Links.Select(l => l.GetReferencingId()).ToList();

        public ExternalFileReference GetLastSavedReferenceData(ElementId id) => find(_model.Links.ToDictionary(l => l.GetReferencingId()), id);

        public ExternalFileReference GetDesiredReferenceData(ElementId id) => find(_desired, id);

        public void SetDesiredReferenceData(ElementId id, ModelPath path, PathType pathType, bool shouldLoad)
        {
            var current = find(_desired, id);
            _desired[id] = new ExternalFileReference(id, current.ExternalFileReferenceType, ModelPathUtils.ConvertModelPathToUserVisiblePath(path),
                pathType, shouldLoad ? LinkedFileStatus.Loaded : LinkedFileStatus.Unloaded, _modelFolder);
        }

        private static ExternalFileReference find(Dictionary<ElementId, ExternalFileReference> refs, ElementId id)
        {
            if (!refs.TryGetValue(id, out var reference))
            {
                throw new ArgumentException("No external file reference has the id " + id, nameof(id));
            }
            return reference;
        }
    }
}
