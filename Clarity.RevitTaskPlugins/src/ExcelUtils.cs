/*
 * Builds a spreadsheet in memory through SpreadsheetGear and writes it to disk. NewFile must run
 * first: it creates the workbook, picks the current sheet and fixes the save format from the file
 * extension. After that, AddSheet or SetCurrentSheet choose which sheet the WriteCell, alignment,
 * merge and autofit calls act on. Save then writes the workbook into a directory under the name
 * given to NewFile.
 */
using System;
using System.IO;
using SpreadsheetGear;
using Telsavia.RevitTaskPlugins;

namespace Telsavia.RevitTaskPlugins
{
    public class ExcelUtils
    {
        private IWorkbook _workbook;
        private IWorksheet _currentWorksheet;
        private FileFormat _format;
        private string _fileName;

        /// <summary>
        /// Registers the signed license with the SpreadsheetGear Factory, so this runs before
        /// NewFile asks that Factory for a workbook.
        /// </summary>
        public ExcelUtils()
        {
            Factory.SetSignedLicense("<SPREADSHEETGEAR_SIGNED_LICENSE>");
        }

        public void NewFile(string filename, string sheetName = null)
        {
            // A new SpreadsheetGear workbook starts with one sheet named "Sheet1", which becomes
            // the current sheet and is renamed only when a sheet name is passed.
            _workbook = Factory.GetWorkbook();
            _currentWorksheet = _workbook.Worksheets["Sheet1"];

            if (!string.IsNullOrEmpty(sheetName))
            {
                sheetName = GetValidSheetName(sheetName);
                _currentWorksheet.Name = sheetName;
            }

            // The extension is matched without regard to case, and any extension other than .xls,
            // .xlsm or .csv keeps the .xlsx (Open XML) default.
            _format = FileFormat.OpenXMLWorkbook;

            switch (Path.GetExtension(filename).ToUpper())
            {
                case ".XLS":
                    _format = FileFormat.Excel8;
                    break;
                case ".XLSM":
                    _format = FileFormat.OpenXMLWorkbookMacroEnabled;
                    break;
                case ".CSV":
                    _format = FileFormat.CSV;
                    break;
            }
            // Only the name is stored here; Save joins it to the directory it is given.
            _fileName = filename;
        }

        public void AddSheet(string sheetName)
        {
            sheetName = GetValidSheetName(sheetName);

            int worksheetCopies = 0;
            if(CheckIfWorsheetExists(sheetName, out worksheetCopies))
            {
                sheetName = GetValidSheetName(sheetName);
            }
            // The new sheet becomes current, so later writes go to it until SetCurrentSheet is
            // called.
            IWorksheet newWs = _workbook.Worksheets.Add();
            newWs.Name = sheetName;
            _currentWorksheet = newWs;
        }

        private string GetValidSheetName(string sheetName)
        {
            // Excel limits sheet names to 31 characters, so longer names are cut before the
            // duplicate check.
            sheetName = sheetName.Length <= 31 ? sheetName : sheetName.Substring(0, 31);

            int copies = 0;
            if (CheckIfWorsheetExists(sheetName, out copies))
            {
                // For a taken name such as "Walls" with no "Walls(1)", copies is 1 and the result
                // is "Walls(1)", with the base shortened so the suffix still fits in 31
                // characters.
                string copiesStr = $"({copies})";
                sheetName = sheetName.Length <= 31 - copiesStr.Length ? sheetName : sheetName.Substring(0, 31 - copiesStr.Length);
                string sheetNameTemp = sheetName + copiesStr;
                int _copies = copies;
                while (CheckIfWorsheetExists(sheetNameTemp, out copies))
                {
                    sheetNameTemp = sheetName + $"({_copies++})";
                }
                sheetName = sheetNameTemp;
            }

            if (sheetName.StartsWith("'")) 
            {
                //I'm not sure how this happens, but it can...
                sheetName = sheetName.Substring(1);
            }

            // Characters that Excel does not allow in sheet names become spaces, and this runs
            // after the duplicate check.
            sheetName = sheetName.Replace('[', ' ').Replace(']', ' ').Replace('\\', ' ').Replace('/', ' ').Replace('*', ' ').Replace(':', ' ').Replace('?', ' ');

            return sheetName;
        }

        private bool CheckIfWorsheetExists(string sheetName, out int copies)
        {
            // Returns false with copies left at 0 when no sheet has the exact name; otherwise it
            // raises copies until a suffixed name it probes is not found, and returns true.
            bool copyExits = false;
            copies = 0;
            foreach (IWorksheet ws in _workbook.Worksheets)
            {
                if (ws.Name == sheetName)
                {
                    copyExits = true;
                }
            }
            if (!copyExits)
            {
                return false;
            }
            while (copyExits)
            {
                copies++;
                string sheetNameTemp = sheetName = sheetName + $"({copies})";
                copyExits = false;
                foreach (IWorksheet ws in _workbook.Worksheets)
                {
                    if (ws.Name == sheetNameTemp)
                    {
                        copyExits = true;
                    }
                }
            }
            return true;
        }

        public void SetCurrentSheet(string sheetName)
        {
            _currentWorksheet = _workbook.Worksheets[sheetName];
        }

        public void WriteCell(int row, int column, string text)
        {
           //may be a web link
            if (Uri.TryCreate(text, UriKind.Absolute, out Uri url)
                && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps))
            {
                // Absolute http and https addresses become hyperlinks that use the text as both
                // target and display text.
                _currentWorksheet.Hyperlinks.Add(_currentWorksheet.Cells[row, column], text, null, string.Empty, text);
            }
            else
            {
                // Text format keeps strings such as "007" as typed instead of letting them be
                // parsed as numbers.
                _currentWorksheet.Cells[row, column].NumberFormat = "@"; //Messes up %
                _currentWorksheet.Cells[row, column].Value = text;
            }
        }

        public void WriteCell(int row, int column, double value)
        {
            _currentWorksheet.Cells[row, column].Value = value;
        }

        public void SetCellAlignment(int row, int column, HAlign hAlign, VAlign vAlign)
        {
            _currentWorksheet.Cells[row, column].HorizontalAlignment = hAlign;
            _currentWorksheet.Cells[row, column].VerticalAlignment = vAlign;
        }

        public void AutofitColumn()
        {
            // Does nothing before NewFile; otherwise it fits every column in the current sheet's
            // used range.
            if (_currentWorksheet != null)
            {
                _currentWorksheet.UsedRange.Columns.AutoFit();
            }
        }

        public void MergeCells(int row1, int column1, int row2, int column2)
        {
            // A range of a single cell is not merged.
            if (row1 != row2 || column1 != column2)
            {
                _currentWorksheet.Cells[row1, column1, row2, column2].Merge();
            }
        }

        public void Save(string path)
        {
            if (_workbook != null)
            {
                // The path is a directory, and it is created when it does not exist.
                if(!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                _workbook.SaveAs(Path.Combine(path, _fileName), _format);
            }
        }

        internal bool HasOpenFile()
        {
            // True once NewFile has created a workbook.
            return _workbook != null;
        }
    }
}
