/*
 * Reads link remap instructions from a comma-separated text file. Each line holds five fields:
 * project name, link type, path type, the text to search for and its replacement. Problems are
 * reported through the supplied log callback, always with false as its flag.
 */
using Autodesk.Revit.DB;
using Clarity.FileAccessor;
using System;
using System.Collections.Generic;

namespace DalviVia
{
    public class LinkRemapInstructionUtils
    {
        /// <summary>
        /// Returns null when the file is missing or has no lines; otherwise returns a list that may
        /// be empty.
        /// </summary>
        public static List<LinkRemapInstruction> ReadFromFile(string filename, Action<string, bool> log)
        {
            if (System.IO.File.Exists(filename) == false)
                return null;

            var lines = System.IO.File.ReadAllLines(filename);
            if (lines == null || lines.Length == 0)
                return null;

            var ret = new List<LinkRemapInstruction>();

            foreach(var line in lines)
            {
                if (line.StartsWith("#"))
                    continue; //This is a comment
                // The split has no quoting, so a field cannot contain a comma, and a blank line
                // yields one piece and is reported as bad.
                var pieces = line.Split(',');

                if(pieces.Length != 5)
                {
                    log("The specified remap instruction line must have only 5 pieces, but this one has " + pieces.Length, false);
                    log("Bad Line: " + line, false);
                    continue;
                }

                var rem = new LinkRemapInstruction() { ProjectName = pieces[0], LinkType = pieces[1], PathType = pieces[2], SearchFor = pieces[3], ReplaceWith = pieces[4] };
                // Trailing spaces are trimmed before trailing directory separators, so 'C:\Links\
                // ' becomes 'C:\Links'.
                rem.ReplaceWith = rem.ReplaceWith.TrimEnd(' ');
                rem.ReplaceWith = rem.ReplaceWith.TrimEnd(System.IO.Path.DirectorySeparatorChar);

                // Empty project names and unknown link or path types are only logged, and the line
                // is still kept. Enum names match case-insensitively, and '*' is accepted for
                // either type.
                if (string.IsNullOrEmpty(rem.ProjectName))
                    log("Invalid Remap Instruction: Project Name Empty: " + line, false);

                if (!Enum.TryParse(rem.LinkType, true, out ExternalFileReferenceType _) && rem.LinkType != "*")
                    log("Invalid Remap Instruction: LinkType: " + line, false);

                if (!Enum.TryParse(rem.PathType, true, out PathType _) && rem.PathType != "*")
                    log("Invalid Remap Instruction: PathType: " + line, false);

                // An empty search value is the only field check that drops the line.
                if (string.IsNullOrEmpty(rem.SearchFor))
                { log("Invalid Remap Instruction: Search For Value: " + line, false); continue; }

                ret.Add(rem);
            }

            if (ret.Count > 0)
                log("There are " + ret.Count + " remap instructions.", false);
            else
                log("There are no link remap instructions.", false);

            return ret;
            
        }
    }
}
