namespace Clarity.CadCommon
{
    /// <summary>
    /// How the CAD program is launched for a task: time limit, logging, the configured program location,
    /// the user's command line, core console or full program, and whether it starts with a blank drawing.
    /// </summary>
    public class CADLaunchSettings
    {
        public double TimeoutMinutes { get; private set; }
        public bool TurnOnLogging { get; private set; }
        public string ConfigurationSpecifiedCADLocation { get; private set; }
        public string CommandLine { get; private set; }
        public bool UseCoreConsole { get; private set; }
        public bool LaunchWithStartDwg { get; private set; }

        public static CADLaunchSettings GetCADLaunchSettings(double timeoutMinutes, bool turnOnLogging)
        {
            return new CADLaunchSettings { TimeoutMinutes = timeoutMinutes, TurnOnLogging = turnOnLogging };
        }

        public CADLaunchSettings SetConfigurationSpecifiedCADLocation(string location)
        {
            ConfigurationSpecifiedCADLocation = location;
            return this;
        }

        public CADLaunchSettings SetCommandLine(string commandLine)
        {
            CommandLine = commandLine;
            return this;
        }

        public CADLaunchSettings SetUseCoreConsole(bool useCoreConsole)
        {
            UseCoreConsole = useCoreConsole;
            return this;
        }

        public CADLaunchSettings SetLaunchWithStartDwg(bool launchWithStartDwg)
        {
            LaunchWithStartDwg = launchWithStartDwg;
            return this;
        }
    }
}
