/*
 * Writes one row per spatial element of a single runtime type, holding its unique id, the document
 * id and detailed outline graphics from a RevitGraphics helper built once per list. The type is
 * Room by default or the one passed to the constructor.
 */
using System;
using System.Data;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Revit.SDK.Samples.RDBLink.CS
{
   /// <summary>
   /// Provides a row for a Room graphic
   /// </summary>
   public class RoomGraphicsList : NonCreatableElementList
   {
      private RevitDBExport.RevitGraphics _graphics = null;
      internal RevitDBExport.RevitGraphics Graphics { get { return _graphics; } }
      readonly Type _spatialType;

      public RoomGraphicsList()
      {
         _spatialType = typeof(Room);

         // The graphics helper is tied to the document that is active when the list is built.
         _graphics = new RevitDBExport.RevitGraphics(APIObjectList.ActiveDocument, APIObjectList.ActiveDocumentIdString);
      }

      public RoomGraphicsList(Type spatialType)
      {
         _spatialType = spatialType;

         _graphics = new RevitDBExport.RevitGraphics(APIObjectList.ActiveDocument, APIObjectList.ActiveDocumentIdString);
      }

      protected override bool CanAppend(Element element)
      {
         // The type must match exactly, so subclasses of _spatialType are not accepted.
         if (element.GetType() == _spatialType)
            return true;
         return false;
      }

      protected override void PopulateDbRow(Element element, DataRow row)
      {
         SpatialElement r = element as SpatialElement;

         row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = ElementList.GetUniqueIdValue(r);
         row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
         row[APIObjectList.ColumnRes("ColN_CST_Graphics")] = _graphics.GetRoomDetailedGraphics(r);
      }
   }
}
