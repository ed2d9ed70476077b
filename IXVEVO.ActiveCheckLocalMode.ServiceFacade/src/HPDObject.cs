/*
 * Drives the issue-detection tool hpdobject.exe in the ACLM home: it reads an issue list and
 * writes, or with /append adds to, an ISSUERESULT file. Launches go through ProcessHelper.Run, so
 * an executable whose signature check fails is not started.
 */
using System;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    public static class HPDObject
    {
        private static readonly String hpdobject = PathHelper.Combine(ACLMConstants.ACLMHomeConstant, "hpdobject.exe");

        /// <summary>
        /// Runs the detection of the issues listed in xmlIn into xmlOut and waits for it; a tool
        /// that cannot start or exits with a code other than 0 ends in HPDObjectFailedException.
        /// </summary>
        public static void HPDObjectRun(string xmlIn, string xmlOut, bool append)
        {
            string cmdLine = " /xmlin:\"" + xmlIn.Replace('/', '\\') + "\" /xmlout:\"" + xmlOut.Replace('/', '\\') + "\"" + (append ? " /append" : "");
            try
            {
                LogUtil.LogMsg("[ Watching] HPDObjectRun - Running HPDObject with parameters: " + cmdLine);
                var process = ProcessHelper.Run(hpdobject, cmdLine);
                process.WaitForExit();
                int exitCode = process.ExitCode;
                process.Close();
                if (exitCode != 0)
                {
                    throw new HPDObjectFailedException("HPDObject exited with " + exitCode + ".");
                }
                LogUtil.LogMsg("[Completed] HPDObjectRun - Detecting issues.");
            }
            catch (Exception ex)
            {
                LogUtil.LogMsg("[  Aborted] HPDObjectRun - Failed to run HPDObject with parameters: " + cmdLine + "; reason is:" + ex.Message);
                throw new HPDObjectFailedException("HPDObject failed to run.", ex);
            }
        }
    }
}
