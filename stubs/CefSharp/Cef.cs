// Stand-in for CefSharp's engine start-up (Cef, CefSettingsBase, CefSharp.Wpf.CefSettings): no engine is started.
namespace CefSharp
{
    public static class Cef
    {
        public static bool? IsInitialized { get; private set; }

        public static bool Initialize(CefSettingsBase settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            IsInitialized = true;
            return true;
        }

        public static int GetExitCode() => 0;

        public static void Shutdown() => IsInitialized = false;
    }

    public interface IBrowserProcessHandler
    {
    }

    public enum LogSeverity
    {
        Default = 0,
        Verbose = 1
    }

    public class CommandLineArgDictionary : Dictionary<string, string>
    {
        public void Add(string arg) => Add(arg, "1");
    }

    public abstract class CefSettingsBase
    {
        public string CachePath { get; set; }
        public bool PersistSessionCookies { get; set; }
        public string Locale { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public string LogFile { get; set; }
        public string BrowserSubprocessPath { get; set; }
        public CommandLineArgDictionary CefCommandLineArgs { get; } = new();
    }
}

namespace CefSharp.Wpf
{
    public class CefSettings : CefSettingsBase
    {
    }
}
