/** \defgroup RevitTaskPlugins C# SDK Backend Plug-ins
    \ingroup TaskPlugins

#### PDF Printing/Exporting
This sub-system handles printing of sheets/model views. It is designed to
be easy to adapt to other PDF Drivers, as the only actual requirement
is that the PDF driver print to 8.5" x 11" portrait.

First, some definitions:
1. 8.5" x 11" portrait -- This means that the size of the page as reported to the OS (Windows)
is expected to be 8.5" wide and 11" tall, with the view being in "portrait" orientation,
meaning the horizontal direction should be being rendered on the 8.5" edge, with the vertical
direction being on the 11" edge.
2. When Revit prints an image or sheet to an 8.5x11, portrait physical device, at 100% zoom,
"native resolution" is usually 1 inch in physical size per 100 inches in model size.  This
means that in order to capture a sheet or view at 100% zoom, we need to export it based
on a zoom factor, which will be proportional the resolution the final image gets exported
at.  For example, if Revit prints 1" per 100" of Model at 200 DPI, then a zoom of 100 really
means that we want it at a zoom of 50% in order to keep it at native resolution.
   For settings other than 100% zoom, we take the base factor and multiply it by the zoom
amount.  For example, if we know 50% zoom is a factor of 1 to 200, and we want to fit a horizontal
range of 200" over the width of the page, we need to multiply 200 by the 50, giving us an overall
zoom factor of 1 to 10,000 in order to have an output image with 200" worth of horizontal
content to fit in the width of the page.
 * 

    ## Tutorial
You need to create an object that implements the `IPDFDriver` interface, as well
as provide a hook that tells the framewerk when it is "active" -- meaning if the PrintJob for
the subtask asked for this driver, and that the driver wants to be active.  This `IsActive` method
will be called to see if this object is active, which can be tested against the print job information,
but if there is sanity checking needed like, "are you sure X is available/working?", then
perform the check and include the results as part of the answer back to IsActive.

In the end. you need to create a dll whose name ends in "Plugins.dll",  and then drop the dll into:
<EDM_ROOT>\Server\config\search_paths\Task-Plugin-DLLs

    ### Debugging Tip
If there is a crash before you can see some explicit error logging, be sure to credentialize and
grant admin access on the VM (or at the appropriate level of admin-ness), and then look
in <EDM_ROOT>\Server\data\spool\TaskPlugin.log, which should show the progression of the task plug-in
as it executes.

    
*/
using System;
using Telsavia.PluginAPI;

namespace Telsavia.RevitTaskPlugins {
    /// <summary>
    /// Dispose comes from IDisposable, so callers can wrap a driver in a using block. The interface
    /// itself enforces no call order. Its member comments tie PostSubmit to NeedsExtraSubmit and
    /// make PrintCleanup undo PrintSetup, so a driver has to keep track of whatever PrintSetup
    /// changed until PrintCleanup puts it back, even if an export in between fails.
    /// </summary>
    public interface IPDFDriver : IDisposable
    {
        /**
         * Returns true if this PDF Driver requires an extra submit, for
         cleanup, etc...*/
        bool NeedsExtraSubmit();
        /** Returns true if this driver is capable of setting a folder preference
         */
        bool CanSetFolder();

        /** Should setup the printing preferences for printing to the selected
         * filename.*/
        bool PrintSetup(string filename, string folder);
        /** Should restore the printing defaults.*/ 
        bool PrintCleanup();

        /**
         * Sets the log to drop messages into that helps users who have a custom
         * print driver debug what's going on in their driver during Export operations.
         */
        void SetLogger(ITaskLogger log);

        /**
         * Performs any extra submit needed for this driver.  This won't be
         called, if NeedsExtraSubmit, returns false.
         */
        void PostSubmit();

        /**
         * Returns true if this driver should be allowed to call
         * Revit's Export() method,
         * which uses the Windows printing engine.
         */
        bool IsToPrinter();
        /**
         * Name of the driver.
         */
        string Name();

        /// <summary>
        /// Hands the driver a directory path as a plain string. Nothing here says whether it may be
        /// empty or end in a separator, so an implementation that builds file paths from it has to
        /// cope with either form.
        /// </summary>
        void SetAppPath(string appDir);

        /// <summary>
        /// A get-only double, so callers can read it but never set it, and fractional values such
        /// as 0.5 seconds are possible. The type does not rule out zero or negative values.
        /// </summary>
        double MinWaitTimeInSeconds { get; }

        /// <summary>
        /// Readable and writable, so the caller can assign the Windows security identifier of the
        /// user the driver acts for. It is a plain string and may be null until it is set.
        /// </summary>
        string WindowsUserSid { get; set; }

        /// <summary>
        /// This is the only member that receives the task object t. Per-task print settings
        /// therefore reach the driver here rather than through PrintSetup, which gets only a file
        /// name and a folder.
        /// </summary>
        void InitPrintingPreferences(Task t);
    }
}
