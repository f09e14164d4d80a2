// Stand-in for a drawing file (.dwg): the stand-in keeps a drawing as a small XML file.
//   <Drawing>
//     <Layer name="A-WALL" />                          a layer (layer "0" is always there)
//     <Block name="Door" />                            a block definition
//     <XRef name="Site" path="xref\site.dwg" />       an external reference; a relative path is taken from the drawing's folder
//     <Layout name="A-101" />                          a paper-space layout, in tab order (the "Model" layout is always there)
//     <Entity type="LINE" layer="A-WALL" count="12" /> model-space entities of a DXF class (count: how many; 1 when left out)
//   </Drawing>
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        // Fills the database from the drawing file; a new drawing (no file) gets only what every drawing has.
        internal static void Read(Database db, string path)
        {
            XElement root = null;
            if (path != null)
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException("Cannot find the specified drawing file: " + path, path);
                try
                {
                    root = XDocument.Load(path).Root;
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException("Drawing file is not valid: " + path + " (" + ex.Message + ")", ex);
                }
                if (root == null || root.Name.LocalName != "Drawing")
                    throw new InvalidDataException("Drawing file is not valid: " + path);
            }
            XElement[] none = new XElement[0];

            var layers = new LayerTable();
            db.LayerTableId = db.Add(layers);
            foreach (string layer in new[] { "0" }.Concat((root?.Elements("Layer") ?? none).Select(l => (string)l.Attribute("name"))).Distinct(StringComparer.OrdinalIgnoreCase))
                layers.Records.Add(db.Add(new LayerTableRecord { Name = layer }));

            var blocks = new BlockTable();
            db.BlockTableId = db.Add(blocks);
            var model = addLayout(db, blocks, BlockTableRecord.ModelSpace, "Model", 0);
            int tab = 0;
            foreach (XElement layout in root?.Elements("Layout") ?? none)
                addLayout(db, blocks, "*Paper_Space" + (tab == 0 ? "" : (tab - 1).ToString()), (string)layout.Attribute("name"), ++tab);
            foreach (XElement block in root?.Elements("Block") ?? none)
                blocks.Records.Add(db.Add(new BlockTableRecord { Name = (string)block.Attribute("name") }));
            foreach (XElement xref in root?.Elements("XRef") ?? none)
                blocks.Records.Add(db.Add(new BlockTableRecord { Name = (string)xref.Attribute("name"), IsFromExternalReference = true, PathName = (string)xref.Attribute("path") ?? "" }));

            foreach (XElement entity in root?.Elements("Entity") ?? none)
            {
                for (int i = (int?)entity.Attribute("count") ?? 1; i > 0; i--)
                    model.Entities.Add(db.Add(new DBObject { DxfName = ((string)entity.Attribute("type") ?? "").ToUpperInvariant(), Layer = (string)entity.Attribute("layer") ?? "0" }));
            }
        }

        private static BlockTableRecord addLayout(Database db, BlockTable blocks, string blockName, string layoutName, int tabOrder)
        {
            var record = new BlockTableRecord { Name = blockName };
            blocks.Records.Add(db.Add(record));
            record.LayoutId = db.Add(new Layout { LayoutName = layoutName, TabOrder = tabOrder, BlockTableRecordId = record.ObjectId });
            return record;
        }
    }
}
