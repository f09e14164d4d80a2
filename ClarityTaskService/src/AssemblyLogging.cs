// Logging of the tray program: log4net reads log4net.config beside the program.
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config", Watch = true)]
