/*
 * Finds popup windows in a process through UI Automation and dismisses them. findWindowAndClose is
 * the entry point. It skips windows that are ignored by name or not ready for input. It then lets
 * doAutomaticResolution press a known button. Only when no button matched does it close the window
 * through its WindowPattern and raise DialogsKilled. The button labels are grouped into numbered
 * passes, filled once per instance by initDialogControlNames from every constructor.
 * GetProcElement and findChildPopupWindowWpfWindow supply the elements that callers pass in, and
 * logWindowInformation reports each forced close to log4net and to the caller's log delegates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Automation;
using System.Reflection;
using log4net;

namespace ClarityTaskService
{
    public class AutomationWrapper
    {
        static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        protected const string oxygenLogin = "OXYGENLOGIN";
        /// <summary>
        /// Button labels keyed by pass number starting at 1. doAutomaticResolution looks the keys
        /// up as 1, 2, 3 in turn, so keys must stay consecutive. Labels are stored in upper case
        /// because child names are compared after ToUpper.
        /// </summary>
        Dictionary<int, List<string>> _loopCheckStrings = new Dictionary<int, List<string>>();
        const int _a360RetryCount = 3;
        /// <summary>
        /// Static, so sightings of the service-unavailable label are counted across every wrapper
        /// instance in the process. Once the count passes _a360RetryCount (3), OK is pressed
        /// instead of the retry button and the count goes back to 0.
        /// </summary>
        static int _a360TryAgain = 0;
        protected Process[] _proc { get; private set; }
        protected string procName;
        /// <summary>
        /// Extra sinks for forced-close messages; logWindowInformation skips them when the list is
        /// null or empty.
        /// </summary>
        List<Action<string>> _logFunctions;

        /// <summary>
        /// Counts only windows this instance closed through WindowPattern.Close; button presses
        /// from doAutomaticResolution are not counted. Callers add this value to their own totals.
        /// </summary>
        public int DialogsKilled { get; set; }

        /// <summary>
        /// Used when no process is given: the process array stays null and the name falls back to
        /// the default.
        /// </summary>
        public AutomationWrapper(List<Action<string>> logFuncs)
        {
            _logFunctions = logFuncs;
            procName = "Revit";
            DialogsKilled = 0;
            _proc = null;
            initDialogControlNames();
        }

        public AutomationWrapper(Process procIn, string procNameIn, List<Action<string>> logFuncs)
        {
            _proc = new Process[1] { procIn };
            _logFunctions = logFuncs;
            procName = procNameIn;
            DialogsKilled = 0;
            initDialogControlNames();
        }

        public AutomationWrapper(Process[] procIn, string procNameIn, List<Action<string>> logFuncs)
        {
            _proc = procIn;
            _logFunctions = logFuncs;
            procName = procNameIn;
            DialogsKilled = 0;
            initDialogControlNames();
        }

        /// <summary>
        /// Returns true on every path that returns: null input, an ignored name, a window not ready
        /// for input, a pressed button, a forced close and a window without WindowPattern. The
        /// result therefore doesn't tell which of these happened. Exceptions from the first
        /// readiness check are swallowed, but ones raised after doAutomaticResolution reach the
        /// caller.
        /// </summary>
        public bool findWindowAndClose(AutomationElement dialogWindow, string fromFindWindow)
        {
            if (dialogWindow == null)
                return true;
            // The ignore list is checked before any pattern access, so ignored windows are neither
            // pressed nor closed.
            string windowName = dialogWindow.GetCurrentPropertyValue(AutomationElement.NameProperty) as string;
            if(!string.IsNullOrEmpty(windowName) && ListOfIgnoredNames.Instance.IgnoreName(windowName))
                return true;

            object patternObj;
            // A busy window is left alone on this call rather than forced closed; it is handled
            // again only if the caller scans again.
            try
            {
                if (dialogWindow.TryGetCurrentPattern(WindowPattern.Pattern, out patternObj))
                {
                    WindowPattern windPattern = (WindowPattern)patternObj;
                    if (windPattern.Current.WindowInteractionState != WindowInteractionState.ReadyForUserInteraction)
                    {
                        log.Debug("Window not ready for user interaction (" + windowName + ")");
                        return true;
                    }
                }
            }
            catch
            {
                log.Debug("Unable to find windows user interaction mode (" + windowName+ ")");
                return true;
            }

            // Pressing a recognised button comes first; the forced close below is only the
            // fallback when no label matched.
            if (doAutomaticResolution(dialogWindow))
                return true;

            // The pattern and its interaction state are read again here, because the button search
            // can take a while and the window's state may have changed meanwhile.
            if (dialogWindow.TryGetCurrentPattern(WindowPattern.Pattern, out patternObj))
            {
                var windowPattern = (WindowPattern)patternObj;
                if (windowPattern.Current.WindowInteractionState == WindowInteractionState.ReadyForUserInteraction)
                {
                    logWindowInformation(dialogWindow, fromFindWindow + "-closeCommand");
                    // Skips the close if the owning process has exited in the meantime; the cast
                    // expects ProcessIdProperty to yield an int.
                    if (ProcessHelper.HasExited((int)dialogWindow.GetCurrentPropertyValue(AutomationElement.ProcessIdProperty)))
                        return true;
                    windowPattern.Close();
                    DialogsKilled++;
                }
                else{
                    log.Debug("Window not ready for interaction " + getWindowName(dialogWindow));
                }
            }
            else{
                log.Debug("Window does not have the Window pattern " + getWindowName(dialogWindow));
            }
            return true;
        }

        private void initDialogControlNames()
        {
            // Pass 1 labels. Matching is an exact Contains on the upper-cased child name, so
            // listing "CLOSE" twice changes nothing.
            _loopCheckStrings.Add(1, new List<string>() { "UNGROUP", "UNJOIN", "CLOSE", "UNJOIN ELEMENTS",
                "UNJOINELEMENTS", "REMOVE REFERENCE", "REMOVEREFERENCE", "REMOVE CONSTRAINTS", "REMOVECONSTRAINTS",
                "UNLOCK CONSTRAINTS", "UNLOCKCONSTRAINTS", "DELETE DIMENSION", "DELETE DIMENSION(S)", "REMOVE REFERENCE(S)",
                "IGNORE THE MISSING SHX FILES", "CLOSE" });

            // Pass 2, plain OK and Cancel, is added only when the CheckForOKCancel setting is
            // true, which is the default. Order inside a list doesn't matter: the first child in
            // tree order whose name is in the list is pressed.
            if(ConfigUtility.GetBool("CheckForOKCancel", true))
            {
                log.Debug("Checking for OK and Cancel buttons to press.");
                _loopCheckStrings.Add(2, new List<string>() { "CANCEL", "OK" });
            }
        }

        /// <summary>
        /// Walks the dialog's direct children once per pass and invokes the first child whose
        /// upper-cased name is in that pass's list, then returns true. Because passes run in key
        /// order, a pass-1 label anywhere in the dialog wins over OK or Cancel. For example, a
        /// dialog with children "OK" and "Unjoin" gets "Unjoin" pressed in pass 1. Any exception,
        /// such as a matched child lacking InvokePattern, ends the search with false.
        /// </summary>
        private bool doAutomaticResolution(AutomationElement dialogWindow)
        {
            bool a360Counted = false;
            int loopCount = 0;
            List<string> dialogControlNames = null;
            try
            {
                // Runs Count + 1 passes. With two lists, loopCount takes the values 1, 2 and 3. In
                // the last pass TryGetValue leaves checkStrings null, so only the retry/OK rule
                // below can match.
                while (loopCount <= _loopCheckStrings.Count)
                {
                    loopCount++;
                    List<string> checkStrings = null;
                    _loopCheckStrings.TryGetValue(loopCount, out checkStrings);
                    if (dialogControlNames == null)
                        dialogControlNames = new List<string>();

                    AutomationElement child = TreeWalker.ControlViewWalker.GetFirstChild(dialogWindow);
                    while (child != null)
                    {
                        // Empty names are replaced by a placeholder for the log; the placeholder
                        // never matches any label.
                        string childName = child.Current.Name == "" ? "Unnamed control" : child.Current.Name;
                        // Names are collected only in pass 1, so the final log lists each child
                        // once.
                        if(loopCount == 1)
                            dialogControlNames.Add(childName);
                        // The a360Counted flag lets the two label variants add at most one
                        // sighting per call, even when a dialog shows both.
                        if (childName.ToUpper().Contains("360 - SERVICE UNAVAILABLE") && !a360Counted)
                        {
                            log.Info("Retrying Autodesk 360 Login: " + _a360TryAgain);
                            a360Counted = true;
                            _a360TryAgain++;
                        }
                        if (childName.ToUpper() == "A360 - SERVICE UNAVAILABLE" && !a360Counted)
                        {
                            log.Info("Retrying A360 Login: " + _a360TryAgain);
                            a360Counted = true;
                            _a360TryAgain++;
                        }
                        // Besides the pass labels, two more rules apply. "TRY AGAIN" is pressed in
                        // pass 1 while the shared count is at most 3. "OK" is pressed in any pass
                        // once the count exceeds 3. Example: after four counted sightings the
                        // count is 4, so OK is pressed instead of retry and the count is reset to
                        // 0.
                        if ((checkStrings != null && checkStrings.Contains(childName.ToUpper())) ||
                            (((loopCount == 1 && (childName.ToUpper() == "TRY AGAIN" && _a360TryAgain <= _a360RetryCount)) || (childName.ToUpper() == "OK" && _a360TryAgain > _a360RetryCount))))
                        {
                            ((InvokePattern)child.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
                            if (_a360TryAgain > _a360RetryCount)
                                _a360TryAgain = 0;
                            log.Info("Automatically resolved button press: " + childName + " in dialog "+ dialogWindow.Current.Name);
                            return true;
                        }
                        child = TreeWalker.ControlViewWalker.GetNextSibling(child);
                    }
                }
            }
            catch (Exception)
            {
                log.Debug("Unable to automatically resolved button press: " + getWindowName(dialogWindow));
                return false;
            }
            // Reached only when no pass pressed anything; the names gathered in pass 1 let
            // unmatched dialogs be identified from the log.
            log.InfoFormat("Found {0} controls in dialog {1}: Control Names: {2}", dialogControlNames.Count, getWindowName(dialogWindow), string.Join(", ", dialogControlNames));
            return false;
        }

        /// <summary>
        /// Returns the automation element for the process main window. It returns null if the
        /// process has exited, if no window handle appears, or if any exception occurs.
        /// </summary>
        public AutomationElement GetProcElement(Process proc)
        {
            try
            {
                if (ProcessHelper.HasExited(proc.Id))
                    return null;
                var hwnl = proc.MainWindowHandle;
                // A zero handle can mean the main window isn't created yet. The loop polls up to
                // 30 times at 100 ms, about 3 seconds, and refreshes the cached Process data on
                // each try.
                if (proc.MainWindowHandle == IntPtr.Zero)
                {
                    for (int loop = 0; loop < 30; loop++)
                    {
                        System.Threading.Thread.Sleep(100);
                        proc.Refresh();
                        if (proc.MainWindowHandle != IntPtr.Zero)
                            break;
                    }
                    if (proc.MainWindowHandle == IntPtr.Zero)
                    {
                        log.Debug("Revit process window handle is zero.");
                        return null;
                    }
                }
                AutomationElement procWindow = AutomationElement.FromHandle(proc.MainWindowHandle);
                if (procWindow == null)
                {
                    log.Debug("Unable to find Revit process automation element.");
                    return null;
                }
                return procWindow;
            }
            catch (Exception x)
            {
                log.Debug("GetProcElement(): Exception when testing for exited process. " + x);
            }
            return null;
        }

        /// <summary>
        /// Returns every modal descendant whose class name is "Window". It returns null when the
        /// parent is null or the process is reported as exited. A failing exit check is only logged
        /// and the search still runs; FindAll itself can throw, and callers catch that.
        /// </summary>
        public AutomationElementCollection findChildPopupWindowWpfWindow(Process proc, AutomationElement elemParent)
        {
            if (elemParent == null)
                return null;
            Condition condWindow = new AndCondition(
                new PropertyCondition(AutomationElement.ClassNameProperty, "Window"),
                new PropertyCondition(WindowPattern.IsModalProperty, true));
            try
            {
                if (ProcessHelper.HasExited(proc.Id))
                    return null;
            }
            catch (Exception x)
            {
                log.Debug("findChildPopupWindowWpfWindow(): Exception when testing for exited process. " + x);
            }
            return elemParent.FindAll(TreeScope.Descendants, condWindow);
        }

        /// <summary>
        /// Walks the raw view upward from the dialog and returns true as soon as an ancestor's name
        /// contains procNameToFind. The loop ends when GetParent returns null above the desktop
        /// root, and the result is false. getWindowName returns empty for null, so that last step
        /// cannot match.
        /// </summary>
        public bool FindParentWithName(AutomationElement dialogWindow, string procNameToFind)
        {
            bool result = false;
            TreeWalker walker = TreeWalker.RawViewWalker;
            AutomationElement elementParent;
            AutomationElement elementNode = dialogWindow;
            do
            {
                elementParent = walker.GetParent(elementNode);
                if (getWindowName(elementParent).Contains(procNameToFind))
                {
                    result = true;
                    break;
                }
                if (elementParent == AutomationElement.RootElement)
                {
                    result = false;
                }
                elementNode = elementParent;
            } while (elementNode != null);
            return result;
        }

        /// <summary>
        /// Returns the element's Name. It returns an empty string for null input or when reading
        /// the property throws, for example once the window has gone.
        /// </summary>
        public string getWindowName(AutomationElement autoElement)
        {
            if (autoElement == null)
                return string.Empty;
            string toReturn;
            try
            {
                toReturn = autoElement.GetCurrentPropertyValue(AutomationElement.NameProperty) as string;
            }
            catch
            {
                return string.Empty;
            }
            return toReturn;
        }

        /// <summary>
        /// Builds one message with the title, class and process ID, and uses the process name
        /// instead when the ID is positive. The fromFindWindow prefix goes only to log4net; the
        /// delegates receive the unprefixed text.
        /// </summary>
        public void logWindowInformation(AutomationElement autoElement, string fromFindWindow = "")
        {
            if (autoElement == null)
                return;

            string name = autoElement.GetCurrentPropertyValue(AutomationElement.NameProperty) as string;
            string className = autoElement.GetCurrentPropertyValue(AutomationElement.ClassNameProperty) as string;
            int procId = (int)autoElement.GetCurrentPropertyValue(AutomationElement.ProcessIdProperty);
            Process procForId = null;
            if (procId > 0){
                procForId = Process.GetProcessById(procId);
            }
            string logName = string.Empty;
            string measForEvent = logName = "Closing Dialog. Title : " + name + " Class [" + className + "] Process ID [" + procId + "]";
            if(procForId != null)
            {
                measForEvent = logName = string.Format("Closing Dialog. Title : {0} Class : [{1}] Process : [{2} - {3}]", name, className, procForId.ProcessName, procId);
                
            }


            if(!string.IsNullOrEmpty(fromFindWindow)){
                logName = string.Format("{0} {1}", fromFindWindow, measForEvent);
            }

            log.Info(logName);
            if(_logFunctions != null && _logFunctions.Count > 0)
            {
                foreach(var func in _logFunctions)
                {
                    func(measForEvent);
                }
            }
        }
    }
}
