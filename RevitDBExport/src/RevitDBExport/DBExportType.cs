/*
 * Decides which exported tables are processed. dbTypeAll leaves the list empty, so Process accepts
 * every table. dbTypeMinimal fills a fixed list of upper-cased table names, and Process then
 * accepts only those.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitDBExport
{
    public class DBExportType
    {
        public enum DBExportTypes
        {
            dbTypeAll = 0,
            dbTypeMinimal = 1
        }

        private List<string> tablesToExport = new List<string>();

        public DBExportType(DBExportTypes dbType)
        {
            initTables(dbType);
        }

        /// <summary>
        /// Contains is case-sensitive and the list holds upper-cased names, so under the minimal
        /// type a caller must pass upper-case names such as "TABN_WORKSETS".
        /// </summary>
        public bool Process(string tableName)
        {
            if (tablesToExport.Count == 0)
            {
                return true;
            }
            return tablesToExport.Contains(tableName);
        }

        private void initMinimalTables()
        {
            tablesToExport.Add("TabN_RevitModels".ToUpper());
            tablesToExport.Add("TabN_OST_Materials_INSTANCE".ToUpper());
            tablesToExport.Add("TabN_CST_Categories".ToUpper());
            tablesToExport.Add("TabN_Type_Autodesk_Revit_DB_ViewSheet".ToUpper());
            tablesToExport.Add("TabN_OST_Revisions_INSTANCE".ToUpper());
            tablesToExport.Add("TabN_ViewSheetSet".ToUpper());
            tablesToExport.Add("TabN_SheetRevisions".ToUpper());
            tablesToExport.Add("TabN_View3Ds".ToUpper());
            tablesToExport.Add("TabN_OST_PrintSettings_Instance".ToUpper());
            tablesToExport.Add("TabN_Worksets".ToUpper());
        }
        private void initTables(DBExportTypes dbType)
        {
            if (dbType == DBExportTypes.dbTypeMinimal)
                initMinimalTables();
        }
    }
}
