// Stand-in for Windows PowerShell's System.Management.Automation, which does not exist for Mono:
// only the members that ClusPowerShell calls. Invoke hands the script to PowerShell 7, pwsh on PATH.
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
        public PSObject(string text) { this.text = text; }
        public override string ToString() { return text; }
    }

    public class CommandNotFoundException : Exception
    {
        public CommandNotFoundException(string message) : base(message) { }
    }

    public class PowerShell : IDisposable
    {
        private string script;
        public Runspace Runspace { get; set; }
        public static PowerShell Create() { return new PowerShell(); }
        public void AddScript(string script) { this.script = script; }
        public void Dispose() { }

        // A terminating error ends pwsh with exit code 1 and "TypeName: message" on standard error.
        public Collection<PSObject> Invoke()
        {
            string imports = "";
            foreach (string module in Runspace.Modules)
                imports += "Import-Module '" + module + "' -ErrorAction Ignore; ";
            ProcessStartInfo info = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -Command \"" + imports +
                "try { [PowerShell]::Create('CurrentRunspace').AddScript($env:PS_SCRIPT).Invoke() | ForEach-Object { $_.ToString() } } " +
                "catch { $e = $_.Exception.InnerException; [Console]::Error.Write($e.GetType().Name + ': ' + $e.Message); exit 1 }\"");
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
                if (process.ExitCode != 0)
                {
                    if (error.Result.StartsWith("CommandNotFoundException: "))
                        throw new CommandNotFoundException(error.Result);
                    throw new Exception(error.Result);
                }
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

    // pwsh starts anew at each Invoke, so nothing stays open.
    public class Runspace : IDisposable
    {
        internal List<string> Modules;
        public void Open() { }
        public void Dispose() { }
    }
}
