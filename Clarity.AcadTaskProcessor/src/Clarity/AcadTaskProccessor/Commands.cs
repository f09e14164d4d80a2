/*
 * Defines AutoCAD commands that each find a JSON task settings file, build a Controller on the
 * active document, and call Validate and then Process. ClarityCloudTask looks for taskInput.json
 * in the process's current directory, while the other task commands prompt for the path.
 * ClarityNavisworks and ClarityNWCOUT share two static counters. When ClarityNWCOUT runs, it reads
 * its output file and expected command count from the document's UserData, hooks CommandEnded, and
 * starts NWCOUT natively. Each command-ended event raises the finished count, and
 * ClarityNavisworks polls the two counts after Process for up to 20 rounds. Most failures are
 * caught and logged rather than rethrown.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using Telsavia.PluginAPI;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Clarity.AutoCADTasks;


namespace Clarity.AcadTaskProccessor
{
    // This class is instantiated by AutoCAD for each document when
    // a command is called by the user the first time in the context
    // of a given document. In other words, non static data in this class
    // is implicitly per-document!
    public class Commands
    {
        #region Public Methods

        // The CommandMethod attribute can be applied to any public  member 
        // function of any public class.
        // The function should take no arguments and return nothing.
        // If the method is an intance member then the enclosing class is 
        // intantiated for each document. If the member is a static member then
        // the enclosing class is NOT intantiated.
        [CommandMethod("ClarityCloudTask")]
        public void ClarityCloudTask()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            try
            {
                log("Finding directories from input");

                string workingDirectory = getWorkingDirectory();

                // getWorkingDirectory returns "" when no taskInput.json is present, so this check
                // stops the Controller from being given a path built on an empty or missing
                // directory.
                if (string.IsNullOrEmpty(workingDirectory) || !Directory.Exists(workingDirectory))
                {
                    throw new ApplicationException("Working directory not found!");
                }

                // The settings file name is fixed here, and the third argument is true, while
                // every prompt-based command below passes false.
                Controller controller = new Controller(doc, Path.Combine(workingDirectory, "taskInput.json"), true);

                // Validate must run before Process. An exception from either one goes to the catch
                // below and is only logged, so the command itself ends normally.
                controller.Validate();
                controller.Process();

            }
            catch (System.Exception ex)
            {
                // This writes through Controller.LogTrace only. The other commands use the static
                // LogTrace, which also echoes to the editor.
                log(String.Format("Clarity AutoCAD Processing Error: {0}", ex));
            }
        }


		[CommandMethod("ClarityExportPDF")]
		public void ClarityGeneratePDF()
        {
			try
			{
				Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
				Database db = doc.Database;
                Editor ed = doc.Editor;

                // Get the input file that has the task settings in it

                PromptStringOptions pso = new PromptStringOptions("Enter Clarity JSON Task Settings File:");
                // Without AllowSpaces, AutoCAD's GetString ends input at the first space, which
                // would cut off file paths that contain spaces.
                pso.AllowSpaces = true;
                PromptResult pr = ed.GetString(pso);

                // Cancel or any other non-OK result leaves quietly, before a Controller is built.
                if (pr.Status != PromptStatus.OK) return;
                string jsonTaskFile = pr.StringResult;

                Controller controller = new Controller(doc, jsonTaskFile, false);
                
                controller.Validate();
                controller.Process();

            }
            catch (System.Exception ex)
            {
				// LogTrace writes to the command line and the Controller trace, and swallows any
				// failure of its own.
				LogTrace(String.Format("Error processing AutoCAD PDF  : {0}", ex));
			}
        }

        [CommandMethod("ClarityETransmit")]
        public void ClarityETransmit()
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                // Get the input file that has the task settings in it

                PromptStringOptions pso = new PromptStringOptions("Enter Clarity JSON Task Settings File:");
                pso.AllowSpaces = true;
                PromptResult pr = ed.GetString(pso);

                if (pr.Status != PromptStatus.OK) return;
                string jsonTaskFile = pr.StringResult;

                Controller controller = new Controller(doc, jsonTaskFile, false);

                controller.Validate();
                controller.Process();

            }
            catch (System.Exception ex)
            {
                LogTrace(String.Format("Error processing AutoCAD ETransmit  : {0}", ex));
            }
        }

        /// <summary>
        /// Both counters are static, so they are shared across documents and are reachable from the
        /// static doc_CommandEnded handler. A value of -1 means not yet set.
        /// </summary>
        private static int _commandsFinished = -1;
        /// <summary>
        /// ClarityNWCOUT sets this total from the document's UserData, and ClarityNavisworks
        /// compares it with _commandsFinished.
        /// </summary>
        private static int _totalCommands = -1;
        [CommandMethod("ClarityNavisworks")]
        public static void ClarityNavisworks()
        {
            try
            {
                // Since .nwc export is an async API - we have to wait until extension exports are all finished - before we can finish Cloud Task
                _commandsFinished = -1;
                // Both counters are reset before Process so that counts left over from an earlier
                // run cannot end the wait early. _totalCommands stays at -1 unless ClarityNWCOUT
                // sets a positive value during Process.
                _totalCommands = -1;

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                // Get the input file that has the task settings in it

                PromptStringOptions pso = new PromptStringOptions("Enter Clarity JSON Task Settings File:");
                pso.AllowSpaces = true;
                PromptResult pr = ed.GetString(pso);

                if (pr.Status != PromptStatus.OK) return;
                string jsonTaskFile = pr.StringResult;

                Controller controller = new Controller(doc, jsonTaskFile, false);

                controller.Validate();
                controller.Process();

                // Give plenty of chances to finish async export - break early if it is finished
                int i = 0;
                // If no total was recorded, no wait happens and the command ends right after
                // Process.
                if (_totalCommands>0)
                {
                    Controller.LogTrace(String.Format("\n{0} Looking for {1} total commands finished.", DateTime.Now.ToShortTimeString(), _totalCommands));
                    // The wait lasts at most 20 rounds of 5 seconds, about 100 seconds.
                    // _commandsFinished starts at -1, so a total of 2 is reached after three
                    // CommandEnded events.
                    while (_commandsFinished < _totalCommands && i < 20)
                    {
                        Controller.LogTrace(String.Format("\n{0} - Waiting round {1} : {2}/{3}", DateTime.Now.ToShortTimeString(), i++, _commandsFinished, _totalCommands));
                        // Sleep blocks the calling thread for each round, and the loop sees the
                        // counter change only between sleeps.
                        System.Threading.Thread.Sleep(5000);
                    }
                    // This is logged whether or not the count was reached. A timeout raises no
                    // error.
                    Controller.LogTrace(String.Format("\nCommands finished? {0}/{1}", _commandsFinished, _totalCommands));
                }

            }
            catch (System.Exception ex)
            {
                LogTrace(String.Format("Error processing AutoCAD Navisworks : {0}", ex));
            }
        }
        [CommandMethod("ClarityAutoCADMetrics")]
        public void ClarityAutoCADMetrics()
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                // Get the input file that has the task settings in it

                PromptStringOptions pso = new PromptStringOptions("Enter Clarity JSON Task Settings File:");
                pso.AllowSpaces = true;
                PromptResult pr = ed.GetString(pso);

                if (pr.Status != PromptStatus.OK) return;
                string jsonTaskFile = pr.StringResult;

                Controller controller = new Controller(doc, jsonTaskFile, false);

                controller.Validate();
                controller.Process();

            }
            catch (System.Exception ex)
            {
                LogTrace(String.Format("Error processing AutoCAD Metrics : {0}", ex));
            }
        }

        [CommandMethod("ClarityCivil3DMetrics")]
        public void ClarityCivil3DMetrics()
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                // Get the input file that has the task settings in it

                PromptStringOptions pso = new PromptStringOptions("Enter Clarity JSON Task Settings File:");
                pso.AllowSpaces = true;
                PromptResult pr = ed.GetString(pso);

                if (pr.Status != PromptStatus.OK) return;
                string jsonTaskFile = pr.StringResult;

                Controller controller = new Controller(doc, jsonTaskFile, false);

                controller.Validate();
                controller.Process();

            }
            catch (System.Exception ex)
            {
                LogTrace(String.Format("Error processing AutoCAD Civil3D Metrics : {0}", ex));
            }
        }



        [CommandMethod("ClarityNWCOUT")]
        public static void ClarityNWCOUT()
        {
            Controller.LogTrace("\n" + DateTime.Now.ToShortTimeString() + " - ClarityTask:in ClarityNWCOUT command started");

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // These key checks sit outside the try, so a missing key throws out of the command
            // instead of being logged by the catch below.
            if (!doc.UserData.ContainsKey("NavisWorksOutputFile"))
                throw new System.Exception("No NavisworksOutput filename key found for ClarityNWCOUT command!");

            if (!doc.UserData.ContainsKey("TotalCommands"))
                throw new System.Exception("No TotalCommands filename key found for ClarityNWCOUT command!");


            try
            {
                // Each run adds one more subscription. Every later command end in this document
                // then raises _commandsFinished once per subscription.
                doc.CommandEnded += new CommandEventHandler(doc_CommandEnded);

                Database db = doc.Database;
                Editor ed = doc.Editor;

                // Get the input file that has the task settings in it
                if (db==null || ed==null)
                {
                    throw new System.Exception("Invalid input for ClarityNWCOUT command!");
                }

                // The value is cast to string, so a non-string value throws InvalidCastException,
                // which the catch below logs.
                string outputFile = (string)doc.UserData["NavisWorksOutputFile"];
                Controller.LogTrace("\nClarityTask:NWCOUT for document " + doc.Name + " to " + outputFile);
                
                string sTotal = (string)doc.UserData["TotalCommands"];

                int totalComplete = 0;
                // A null value becomes "", which fails TryParse and leads to the exception below.
                if (!Int32.TryParse(sTotal?? "", out totalComplete))
                {
                    Controller.LogTrace("\nUnable to get total commands");
                    throw new System.Exception("Invalid Total Command count input for ClarityNWCOUT command!");
                } else
                {
                    // Only the first positive count is kept while the total is unset. For example,
                    // "3" sets the total to 3, and a later "5" leaves it at 3 until
                    // ClarityNavisworks resets it to -1.
                    if ((totalComplete > 0) && (_totalCommands <= 0)) _totalCommands = totalComplete;
                }


                Controller.LogTrace(String.Format("\nClarityTask:NWCOUT Total {0}", _totalCommands));
                // This runs NWCOUT with outputFile as its single argument through the native call.
                // That call's parameters alternate a type code and a string, and end with a
                // terminator value.
                NativeCommand.acedCommandS(5005, "_.NWCOUT", 5005, outputFile, 5000);
            }
            catch (System.Exception ex)
            {
                LogTrace(String.Format("Error processing ClarityTask:NWCOUT : {0}", ex));
            }
            finally
            {
                Controller.LogTrace("\n" + DateTime.Now.ToShortTimeString() + " - ClarityTask:in ClarityNWCOUT command ENDED");
            }

        }

        /// <summary>
        /// This counts the end of any command in a subscribed document, not only NWCOUT. The total
        /// checked in ClarityNavisworks therefore counts every command that ends after the
        /// subscription.
        /// </summary>
        private static void doc_CommandEnded(object sender, CommandEventArgs e)
        {
            // Keep track of commands - to make sure this process does not finish - before NavisWorks export is complete
            _commandsFinished++;
            Controller.LogTrace(String.Format("\n{0} - COMMMANDS: ClarityNWCOUT command ended event: {1}/{2}", DateTime.Now.ToShortTimeString(), _commandsFinished, _totalCommands));
        }

		/// <summary>
		/// The format is written to the editor with args applied, but only the raw format string
		/// goes to Controller.LogTrace. The empty catch means a missing active document or editor
		/// never breaks the caller.
		/// </summary>
		public static void LogTrace(string format, params object[] args)
		{
			try
			{
				Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
				ed.WriteMessage(format, args);
				Controller.LogTrace("\nClarityAutoCADTask:{0}", format);
			}
			catch { }
		}
        #endregion
        #region Private Methods
        /// <summary>
        /// This scans only the top level of Environment.CurrentDirectory and logs each file it
        /// finds. The name match ignores case, and when it matches, the result is the file's
        /// directory, which is the current directory itself. It returns "" when nothing matches.
        /// </summary>
        private string getWorkingDirectory()
        {
            // Find the instructions file
            string[] args = Environment.GetCommandLineArgs();
            string instructionFile = "";

            // Write output files
            log("All Output Files: ");
            int fileCount = 0;
            foreach (string f in Directory.EnumerateFiles(Environment.CurrentDirectory, "*.*", SearchOption.TopDirectoryOnly))
            {
                log(string.Format(" => {0} Output File: {1}", ++fileCount, f));
                string lf = Path.GetFileName(f).ToLower();
                if (lf == "taskinput.json")
                {
                    instructionFile = Path.GetDirectoryName(f);
                }
            }
            Document currDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            log("Active document: " + currDoc.Name);

            return instructionFile;
        }

        /// <summary>
        /// Every message is prefixed with a newline and the task tag before going to
        /// Controller.LogTrace.
        /// </summary>
        private void log(string message)
        {
            Controller.LogTrace("\nClarityAutoCADTask:{0}", message);
        }

        #endregion
    }
}
