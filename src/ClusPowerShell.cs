/*
 * Runs a PowerShell script, taken from the first command-line argument, in a runspace that imports
 * the FailoverClusters module, and turns the outcome into an exit code. A non-administrator gets
 * code 1 before any script runs. Output items with empty text are skipped. A missing script
 * argument gives code 2, a command that is not found gives 3, and any other failure gives 99 with
 * the exception text printed.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using OH.Properties;

namespace OH
{
    class ClusPowerShell
    {
        static int Main(string[] args)
        {
            int numReturn = 0;
            string[] csCommandArgs = new string[] { };

            InitialSessionState initial = null;
            Runspace pRSpace = null;
            PowerShell pShell = null;

            try
            {
                using (pShell = PowerShell.Create())
                {
                    if (!csIsUserAdmin())
                    {
                        numReturn = 1;
                        Console.Write(Resources.String1 + "\r\n");
                        return numReturn;
                    }

                    initial = InitialSessionState.CreateDefault();
                    // Index 0 of GetCommandLineArgs is the program path, so the script text sits
                    // at index 1.
                    csCommandArgs = Environment.GetCommandLineArgs();

                    initial.ImportPSModule(new string[] { "FailoverClusters" });

                    using (pRSpace = RunspaceFactory.CreateRunspace(initial))
                    {
                        pRSpace.Open();
                        pShell.Runspace = pRSpace;

                        // With no argument, this index throws IndexOutOfRangeException, which
                        // becomes exit code 2.
                        pShell.AddScript(csCommandArgs[1]);

                        Collection<PSObject> PSOutput = pShell.Invoke();

                        foreach (PSObject outputItem in PSOutput)
                        {
                            if (outputItem.ToString().Length > 0)
                                Console.WriteLine(outputItem);
                        }

                        // Invoke records non-terminating errors without throwing, so the first one
                        // is rethrown here to map it to an exit code, e.g. a recorded
                        // CommandNotFoundException gives 3.
                        if (pShell.Streams.Error.Count > 0)
                            throw pShell.Streams.Error[0].Exception;
                    }
                }
            }
            catch (CommandNotFoundException)
            {
                numReturn = 3;
                Console.Write(Resources.String3 + "\r\n");
            }
            catch (IndexOutOfRangeException)
            {
                numReturn = 2;
                Console.Write(Resources.String2 + "\r\n");
            }
            catch (Exception ex)
            {
                numReturn = 99;
                Console.Write(ex.ToString());
            }

            return numReturn;
        }
        private static Boolean csIsUserAdmin()
        {
            Boolean boolReturn = false;

            try
            {
                // Without this policy, Thread.CurrentPrincipal is not a WindowsPrincipal and the
                // cast below would fail.
                AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
                WindowsPrincipal principal = (WindowsPrincipal)Thread.CurrentPrincipal;
                boolReturn = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex)
            {
                boolReturn = false;
                // The rethrow reaches Main's general catch, so a failed check yields 99 rather
                // than 1.
                throw ex;
            }
            return boolReturn;
        }
    }
}
