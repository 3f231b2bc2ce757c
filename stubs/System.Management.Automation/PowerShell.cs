// Stand-in for Windows PowerShell's System.Management.Automation, absent under Mono: hands each script to pwsh.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;

namespace System.Management.Automation
{
    public class PSObject
    {
        private readonly string text;
        /// <summary>
        /// PSObject here holds only one output line as text, unlike PowerShell's, which wraps the
        /// live object.
        /// </summary>
        public PSObject(string text) { this.text = text; }
        public override string ToString() { return text; }
    }

    public class CommandNotFoundException : Exception
    {
        public CommandNotFoundException(string message) : base(message) { }
    }

    public class ErrorRecord { public Exception Exception { get; set; } }

    public class PSDataStreams { public readonly Collection<ErrorRecord> Error = new Collection<ErrorRecord>(); }

    public class PowerShell : IDisposable
    {
        private string script;
        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public static PowerShell Create() { return new PowerShell(); }
        /// <summary>
        /// AddScript here returns void and overwrites any earlier script, while PowerShell's
        /// returns the PowerShell instance for chaining.
        /// </summary>
        public void AddScript(string script) { this.script = script; }
        public void Dispose() { }

        // Errors come as "TypeName: message" and a NUL; a terminating one exits pwsh with 1.
        public Collection<PSObject> Invoke()
        {
            ProcessStartInfo info = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -Command \"Import-Module " +
                string.Join(", ", Runspace.Modules) + " -ErrorAction Ignore; " +
                "try { $p = [PowerShell]::Create('CurrentRunspace'); $p.AddScript($env:PS_SCRIPT, $true).Invoke() | ForEach-Object ToString; $e = $p.Streams.Error.Exception } " +
                "catch { $e = $_.Exception.InnerException; $c = 1 } foreach ($x in $e) { [Console]::Error.Write($x.GetType().Name + ': ' + $x.Message + [char]0) } exit $c\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["PS_SCRIPT"] = script;

            Collection<PSObject> output = new Collection<PSObject>();
            using (Process process = Process.Start(info))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    output.Add(new PSObject(line));
                process.WaitForExit();
                foreach (string text in error.Result.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                    Streams.Error.Add(new ErrorRecord { Exception = text.StartsWith("CommandNotFoundException: ") ? new CommandNotFoundException(text) : new Exception(text) });
                if (process.ExitCode != 0)
                    throw Streams.Error[0].Exception;
            }
            return output;
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class InitialSessionState
    {
        internal readonly List<string> Modules = new List<string>();
        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
        public void ImportPSModule(string[] name) { Modules.AddRange(name); }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initial) { return new Runspace { Modules = initial.Modules }; }
    }

    public class Runspace : IDisposable
    {
        internal List<string> Modules;
        /// <summary>
        /// Open does nothing here, whereas PowerShell's Runspace.Open starts the runspace; each
        /// Invoke instead launches its own pwsh process.
        /// </summary>
        public void Open() { }
        public void Dispose() { }
    }
}
