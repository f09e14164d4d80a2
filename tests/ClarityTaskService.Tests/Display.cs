using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ClarityTaskService.Tests
{
    /// <summary>An X display for the forms: the one of DISPLAY, else an Xvfb started for the tests.</summary>
    public sealed class Display : IDisposable
    {
        private readonly Process _xvfb;

        public Display()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
            var n = 90;
            while (File.Exists("/tmp/.X11-unix/X" + n) || File.Exists($"/tmp/.X{n}-lock")) n++;
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", $":{n} -screen 0 1280x1024x24 -nolisten tcp") { UseShellExecute = false });
            for (var i = 0; i < 300 && !File.Exists("/tmp/.X11-unix/X" + n); i++) Thread.Sleep(100); // up to 30 s on a busy machine
            Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
        }

        public void Dispose()
        {
            if (_xvfb == null) return;
            _xvfb.Kill();
            _xvfb.WaitForExit(5000);
        }
    }

    [CollectionDefinition("Display")]
    public class DisplayCollection : ICollectionFixture<Display>
    {
    }
}
