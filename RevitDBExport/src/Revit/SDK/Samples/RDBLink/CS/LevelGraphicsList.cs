/*
 * Writes one row per level and phase in which the level holds rooms, MEP spaces or areas, with
 * outline graphics for each of the three categories. InsertDbRow checks once per list whether the
 * document has any areas, uses that to choose which phases to scan, and for each qualifying
 * level-phase pair reuses or creates a row and fills it through the three-argument PopulateDbRow.
 * Each qualifying pair is also recorded in _levelsWithStuff. CollectGarbageRows uses that set to
 * return this document's rows whose pair did not qualify, so its result is only meaningful after
 * InsertDbRow has run for the levels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Autodesk.Revit.DB;

namespace Revit.SDK.Samples.RDBLink.CS
{
   /// <summary>
   /// Provides a row for a 2d graphic representation of a level
   /// </summary>
   public class LevelGraphicsList : NonCreatableElementList
   {
      private RevitDBExport.RevitGraphics _graphics = null;
      private enum AreasExist { Unknown, Yes, No };
      /// <summary>
      /// Cached across calls, so the document is scanned for areas only on the first InsertDbRow.
      /// </summary>
      private AreasExist _doAreasExist = AreasExist.Unknown;
      /// <summary>
      /// Keys are the level id and phase id joined by a hyphen, for example L1-P2;
      /// CollectGarbageRows builds the same key from the table columns.
      /// </summary>
      private HashSet<string> _levelsWithStuff = new HashSet<string>();

      public LevelGraphicsList()
      {
         _graphics = new RevitDBExport.RevitGraphics(APIObjectList.ActiveDocument, APIObjectList.ActiveDocumentIdString);
      }
      /// <summary>
      /// Lets a caller share an existing graphics helper instead of building a new one.
      /// </summary>
      internal LevelGraphicsList(RevitDBExport.RevitGraphics g)
      {
         _graphics = g;
      }

      protected override bool CanAppend(Element element)
      {
         if (element is Level)
            return true;
         return false;
      }
      protected override void PopulateDbRow(Element element, DataRow row)
      {
         // we need more information in order to do anything
      }
      protected void PopulateDbRow(Level element, Phase p, DataRow row)
      {
         row[APIObjectList.ColumnRes("ColN_CST_LevelId")] = ElementList.GetUniqueIdValue(element);
         row[APIObjectList.ColumnRes("ColN_CST_PhaseId")] = ElementList.GetUniqueIdValue(p);
         row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
         row[APIObjectList.ColumnRes("ColN_CST_Graphics")] = GetLevelGraphics(element, p);
         row[APIObjectList.ColumnRes("ColN_CST_SpaceGraphics")] = _graphics.GetLevelGraphics(BuiltInCategory.OST_MEPSpaces, element, p);
         row[APIObjectList.ColumnRes("ColN_CST_AreaGraphics")] = _graphics.GetLevelGraphics(BuiltInCategory.OST_Areas, element, p);
      }

      private string GetLevelGraphics(Level element, Phase p)
      {
         return _graphics.GetLevelGraphics(BuiltInCategory.OST_Rooms, element, p);
      }

      /// <summary>
      /// This will create the implicit needed rows with the islocated and phase criteria
      /// </summary>
      /// <param name="element"></param>
      /// <param name="isElementCreated"></param>
      /// <returns></returns>
      protected override DataRow InsertDbRow(Element element, bool isElementCreated)
      {
         List<Phase> ourPhases = null;

         if (_doAreasExist == AreasExist.Unknown)
            _doAreasExist = doAreasExist(element.Document);

         if (_doAreasExist == AreasExist.No) // only analyze levels and rooms if areas are not actively calculated
         {
            ourPhases = RevitDBExport.RevitUtilities.Instance.GetPhasesWithSpatial();
         }
         else // here, we do all the phases -- that's how the old ruby script works for level regions...
         {
            ourPhases = RevitDBExport.RevitUtilities.Instance.GetAllPhases();
         }

         // No phases means no rows are made and null is returned.
         if (ourPhases == null || ourPhases.Count == 0)
            return null;

         RevitDBExport.Logger.WriteLine("LevelGraphics: There are " + ourPhases.Count.ToString() + " relevant phases...");

         DataRow row = null;

         foreach (Phase p in ourPhases)
         {
            Level lev = element as Level;
            // A pair qualifies if any of the three categories has elements on the level in that
            // phase; otherwise no row is made or changed for it.
            if (_graphics.LevelhasRoomsinPhase(BuiltInCategory.OST_Rooms, lev, p)
               || _graphics.LevelhasRoomsinPhase(BuiltInCategory.OST_MEPSpaces, lev, p)
               || _graphics.LevelhasRoomsinPhase(BuiltInCategory.OST_Areas, lev, p))
            {
               string key = GetUniqueIdValue(lev)?.ToString() + "-" + GetUniqueIdValue(p)?.ToString();
               if (!_levelsWithStuff.Contains(key))
               {
                  _levelsWithStuff.Add(key);
               }

               RevitDBExport.Logger.WriteLine("LevelGraphics: Level: " + lev.Name + "/Phase: " + p.Name + " has rooms/spaces/areas...");
               // see if this is a new phase/room row combination
               // you can often end up requesting 'the same' row with regard to roomId, so while we want to create a single row/phase
               // we still want the row to be populated for multiple iterations if the room is different...
               row = FindCorrespondingRow(element, p);
               if (row == null)
               {
                  row = DataTable.NewRow();
                  if (!isElementCreated)
                     DataTable.Rows.Add(row);
               }
               // Reused rows are refilled, so their graphics reflect the current model.
               PopulateDbRow(lev, p, row);
            }
         }
         // Returns the row for the last qualifying phase, or null if no phase qualified.
         return row;
      }

      private AreasExist doAreasExist(Document doc)
      {
         // let's see if we can find an element in the document containing an AREA revit category
         FilteredElementCollector collector = new FilteredElementCollector(doc);
         // FirstElement stops at the first match, so one hit is enough to answer yes.
         if (collector.OfCategory(BuiltInCategory.OST_Areas).OfClass(typeof(SpatialElement)).FirstElement() != null)
            return AreasExist.Yes;

         return AreasExist.No;
      }

      protected DataRow FindCorrespondingRow(Element level, Phase p)
      {
         // these two conditions are 'in addtion to' row index collisions, and are the 'intention' of the implicit association
         string lString = APIObjectList.ColumnRes("ColN_CST_LevelId");
         string pString = APIObjectList.ColumnRes("ColN_CST_PhaseId");

         // Ids are compared as strings, so the match works whatever type the columns hold.
         string lId = GetUniqueIdValue(level).ToString();
         string pId = GetUniqueIdValue(p).ToString();

         // Scans every table row on each call.
         foreach (DataRow dr in DataTable.Rows)
         {
            if (dr[lString].ToString() == lId && dr[pString].ToString() == pId)
               return dr;
         }
         return null;
      }

      public override List<DataRow> CollectGarbageRows()
      {
         List<DataRow> garbageRows = new List<DataRow>();

         string modelString = APIObjectList.ColumnRes("ColN_CST_ModelReferenceId");
         string lString = APIObjectList.ColumnRes("ColN_CST_LevelId");
         string pString = APIObjectList.ColumnRes("ColN_CST_PhaseId");

         if (DataTable == null)
            return garbageRows;

         foreach (DataRow dr in DataTable.Rows)
         {
            // Rows from other documents are never collected.
            if ((int)dr[modelString] != APIObjectList.ActiveDocumentId) 
               continue;

            string levelId = dr[lString] as string;
            string phaseId = dr[pString] as string;

            string key = levelId + "-" + phaseId;

            // A row survives only if its level-phase pair qualified during this export; for
            // example, a row for L1-P2 is collected when no rooms, spaces or areas were found
            // there.
            if (_levelsWithStuff.Contains(key))
               continue;

            garbageRows.Add(dr);
         }

         return garbageRows;
      }
   }
}
