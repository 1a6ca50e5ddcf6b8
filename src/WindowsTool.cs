using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using NLog;

namespace PELSATOR
{
   /// <summary>
   /// Runs a Windows system tool and logs its command line, output and exit code.
   /// </summary>
   internal static class WindowsTool
   {
      /// <summary>
      /// Runs the tool from %windir%\System32, or from %windir%\Sysnative when sysnative is set:
      /// a 32-bit process reaches the 64-bit tools of 64-bit Windows only through Sysnative.
      /// Returns true when the tool exits with 0, false when it fails or cannot be started.
      /// </summary>
      public static bool Run(Logger logger, bool sysnative, string tool, string arguments)
      {
         try
         {
            string fileName = Path.Combine(Environment.GetEnvironmentVariable("windir"), sysnative ? "Sysnative" : "System32", tool);
            logger.Info("Running [{0} {1}]", fileName, arguments);
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
               // Reading the error stream after the output stream could block a tool that fills
               // its error pipe, so it is read asynchronously.
               Task<string> error = process.StandardError.ReadToEndAsync();
               string output = process.StandardOutput.ReadToEnd();
               process.WaitForExit();
               logger.Info("Output = [{0}{1}]", output, error.Result);
               logger.Info("Exit code = [{0}]", process.ExitCode);
               return process.ExitCode == 0;
            }
         }
         catch (Exception ex)
         {
            logger.Error(ex, "Unable to run [{0}]", tool);
            return false;
         }
      }
   }
}
