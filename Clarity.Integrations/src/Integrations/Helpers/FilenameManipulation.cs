/*
 * Fills placeholders in a file name. [date] and [fulldate] become the current local time via
 * TextReplace.ReplaceKeyword, and any [ClarityProject keyword is resolved by
 * TextReplace.ReplaceClarityProjectSetting from the task's parameters, with its messages written
 * to the task log. Last, TaskUtilities.CleanFileName runs on the result unless cleanUpCharacters
 * is false.
 */
using System;
using System.Collections.Generic;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;

namespace Clarity.Integrations.Helpers
{
	class FilenameManipulation
	{
		public static string ParseFileName(string name, bool cleanUpCharacters = true, Task t = null)
		{
			string s = name;

			s = TextReplace.ReplaceKeyword(s, "[date]", DateTime.Now.ToString("yyyy-MM-dd"));
			s = TextReplace.ReplaceKeyword(s, "[fulldate]", DateTime.Now.ToString("yyyy-MM-dd-HH-mm"));

			// Only an uppercased copy is tested, so any casing of the keyword matches; with no
			// task the keyword is left in place.
			if (s.ToUpper().Contains("[CLARITYPROJECT") && t != null)
			{
				Dictionary<string, string> parameterList = new();
				foreach (TaskParameter param in t.TaskParameters)
				{
					// The indexer is used rather than Add, so a repeated parameter name keeps its
					// last value instead of throwing.
					parameterList[param.Name] = param.Value;
				}

				s = TextReplace.ReplaceClarityProjectSetting(s, parameterList, (string msg) =>
				{
					t.AddToLog(msg, false);
				});
			}

			if (cleanUpCharacters)
			{
				s = TaskUtilities.CleanFileName(s);
			}

			return s;
		}
	}
}
