/*
 * Execute reads into one DataTable the RevitContent rows whose FilePath starts with the folder and
 * whose ProjectId matches. It then walks every .rfa under the folder, skips files whose stored
 * FileDate equals their last write time, and passes the rest to index. index opens each family in
 * Revit, fills a new or matching row and closes the document. Cleanup marks rows of missing files
 * deleted, and one adapter.Update at the end writes every insert, update and delete together.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Microsoft.Data.SqlClient;
using Revit.SDK.Samples.RDBLink.CS;

namespace RevitDBExport
{
    /// <summary>
    /// Indexes the family files (.rfa) of a content folder and its subfolders in the RevitContent table: one row per
    /// file (FilePath, Filename, CategoryId, Category, DocumentVersion, NumberOfSaves, FileDate, CustomValue,
    /// Thumbnail), with ProjectId null for the firm's content, else the project's id. A file indexed before is read
    /// again only when it changed since (or ForceRescan); CleanupOldEntries drops the rows of files that are gone.
    /// ContentModelIndexer matches a model's families against these rows.
    /// </summary>
    internal class ContentIndexer
    {
        /// <summary>
        /// When true, each file is reopened and its row rewritten even if its stored FileDate still
        /// matches.
        /// </summary>
        internal bool ForceRescan { get; set; }
        internal bool CleanupOldEntries { get; set; }
        /// <summary>
        /// When false the Thumbnail column is not written, so a thumbnail stored by an earlier run
        /// survives a rescan.
        /// </summary>
        internal bool ExtractThumbnails { get; set; }
        /// <summary>
        /// Name of a parameter looked up on the family; empty skips the lookup and stores null in
        /// CustomValue.
        /// </summary>
        internal string CustomParameter { get; set; } = "";

        /// <summary>
        /// FamilyCount counts every .rfa found, skipped ones included; UpdatedCount counts rows
        /// added, changed or deleted.
        /// </summary>
        internal int FamilyCount { get; private set; }
        internal int ErrorCount { get; private set; }
        internal int UpdatedCount { get; private set; }

        private readonly Application _app;
        private readonly SQLDriver _sql;
        private readonly string _folder;
        private readonly string _projectId;
        private readonly Func<string, bool, bool> _log;

        internal ContentIndexer(Application app, SQLDriver sql, string folder, string projectId, Func<string, bool, bool> log)
        {
            _app = app;
            _sql = sql;
            _folder = folder;
            _projectId = projectId;
            _log = log;
        }

        internal void Execute()
        {
            _log("Indexing the families in " + _folder, true);
            // Trailing separators are trimmed and exactly one added, so "C:\Content" and
            // "C:\Content\" both give "C:\Content\", and rows of a sibling folder such as
            // "C:\ContentOld" do not match.
            var prefix = _folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var adapter = new SqlDataAdapter(_sql.CreateCommand());
            // SqlCommandBuilder derives the INSERT, UPDATE and DELETE used by adapter.Update from
            // this SELECT, so it must stay a single-table SELECT returning the key column; the
            // brackets quote column names.
            var builder = new SqlCommandBuilder(adapter) { QuotePrefix = "[", QuoteSuffix = "]" };
            // A null project id needs IS NULL, because "= NULL" never matches in SQL.
            adapter.SelectCommand.CommandText = "SELECT * FROM RevitContent WHERE LEFT(FilePath, LEN(@folder)) = @folder AND "
                + (_projectId == null ? "ProjectId IS NULL" : "ProjectId = @projectId");
            adapter.SelectCommand.Parameters.AddWithValue("@folder", prefix);
            if (_projectId != null)
            {
                adapter.SelectCommand.Parameters.AddWithValue("@projectId", _projectId);
            }
            var content = new DataTable("RevitContent");
            adapter.Fill(content);

            foreach (var file in Directory.GetFiles(_folder, "*.rfa", SearchOption.AllDirectories))
            {
                FamilyCount++;
                // Paths are compared without case, so a rescanned file updates its existing row
                // instead of adding a duplicate.
                var row = content.Select().FirstOrDefault(r => string.Equals(r["FilePath"] as string, file, StringComparison.OrdinalIgnoreCase));
                var fileDate = File.GetLastWriteTimeUtc(file);
                // A null FileDate is not a DateTime, so such a row is always reindexed.
                if (row != null && !ForceRescan && row["FileDate"] is DateTime indexed && indexed == fileDate)
                {
                    continue;
                }
                try
                {
                    // A failing file is counted and logged, and the loop goes on with the next
                    // one.
                    index(content, row, file, fileDate);
                }
                catch (Exception ex)
                {
                    ErrorCount++;
                    _log("Error indexing " + file + ": " + ex.GetType().Name + ": " + ex.Message, true);
                }
            }

            if (CleanupOldEntries)
            {
                // Select() returns an array, so rows can be deleted while iterating; rows added in
                // this run point at existing files and stay.
                foreach (var gone in content.Select().Where(r => !File.Exists(r["FilePath"] as string)))
                {
                    gone.Delete();
                }
            }

            // GetChanges returns null when nothing changed, which counts as 0 and skips the
            // database write.
            UpdatedCount = content.GetChanges()?.Rows.Count ?? 0;
            _log("Found " + FamilyCount + " families in " + _folder + ", " + UpdatedCount + " index entries to update, " + ErrorCount + " errors.", true);
            if (UpdatedCount > 0)
            {
                adapter.Update(content);
            }
        }

        private void index(DataTable content, DataRow row, string file, DateTime fileDate)
        {
            // The finally closes the document without saving, also when the file is not a family
            // or reading it throws.
            var doc = _app.OpenDocumentFile(file);
            try
            {
                var family = doc.OwnerFamily;
                if (!doc.IsFamilyDocument || family == null)
                {
                    throw new ApplicationException("The file is not a family.");
                }
                var version = Document.GetDocumentVersion(doc);
                var custom = CustomParameter.Length == 0 ? null : family.LookupParameter(CustomParameter)?.AsValueString();
                var thumbnail = ExtractThumbnails ? getThumbnail(doc) : null;

                // The row is created only after the document was opened and read, so a file that
                // fails before this point adds no row.
                if (row == null)
                {
                    row = content.NewRow();
                    content.Rows.Add(row);
                }
                // The cast to object lets ?? fall back to DBNull.Value for the null-project case.
                row["ProjectId"] = (object)_projectId ?? DBNull.Value;
                row["FilePath"] = file;
                row["Filename"] = Path.GetFileName(file);
                row["CategoryId"] = family.FamilyCategoryId.ToInt32();
                row["Category"] = family.FamilyCategory?.Name ?? "";
                row["DocumentVersion"] = version.VersionGUID.ToString();
                row["NumberOfSaves"] = version.NumberOfSaves;
                row["FileDate"] = fileDate;
                row["CustomValue"] = (object)custom ?? DBNull.Value;
                if (ExtractThumbnails)
                {
                    row["Thumbnail"] = (object)thumbnail ?? DBNull.Value;
                }
            }
            finally
            {
                doc.Close(false);
            }
        }

        // The preview of the family's first type, as a PNG.
        private static byte[] getThumbnail(Document doc)
        {
            // Takes the first FamilySymbol the collector returns; a family without types, or a
            // type without a preview image, yields null.
            var type = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).FirstElement() as ElementType;
            using (var image = type?.GetPreviewImage(new Size(128, 128)))
            {
                if (image == null)
                {
                    return null;
                }
                using (var png = new MemoryStream())
                {
                    image.Save(png, ImageFormat.Png);
                    return png.ToArray();
                }
            }
        }
    }
}
