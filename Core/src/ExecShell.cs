/*
 * Starts an external program with one argument, collects each line of its standard output into a
 * list and logs it; a failed start returns null, and a failed read returns the lines gathered so
 * far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Core
{
    /**
     * Runs a command given as an array of strings (program and argument) and returns its output lines.
     **/
    public class ExecShell
    {
        public static class SHELL_CMD
        {
            /// <summary>
            /// Program path at index 0 and its single argument at index 1, the shape executeCommand
            /// expects.
            /// </summary>
            public static string[] check_su_binary = { "/system/xbin/which", "su" };
        }

        public List<string> executeCommand(string[] shellCmd)
        {
            string line = null;
            List<string> fullResponse = new List<string>();
            Process p = null;
            try
            {
                // Only elements 0 and 1 are used; an array shorter than two throws here, and the
                // catch turns that into a null result.
                ProcessStartInfo startInfo = new ProcessStartInfo(shellCmd[0], shellCmd[1]);
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                p = Process.Start(startInfo);
            }
            catch (Exception)
            {
                return null;
            }
            try
            {

                // ReadLine returns null at the end of the output, which ends the loop.
                while ((line = p.StandardOutput.ReadLine()) != null)
                {
                    Utilities.ConsoleLog(this.GetType().Name + "--> Line received: " + line);
                    fullResponse.Add(line);
                }
            }
            catch (Exception e)
            {

                Utilities.ConsoleLog(e.StackTrace);
            }

            Utilities.ConsoleLog(this.GetType().Name + "--> Full response was: " + string.Join(", ", fullResponse));
            return fullResponse;
        }
    }
}
