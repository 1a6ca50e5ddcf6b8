using System;
using System.IO;
using NLog;

namespace PELSATOR
{
   /// <summary>
   /// Registers one of the product's Windows services with the service control manager through
   /// sc.exe, or removes it.
   /// </summary>
   public abstract class InstallService : IDisposable
   {
      public bool Success { get; private set; }

      protected InstallService(string service, Logger logger, string appDirectory, string dataDirectory, Config.ConfigTypes configType, Config.InstallationType installationType)
      {
         if (installationType == Config.InstallationType.INSTALLATION)
         {
            // The role and the data folder reach the service as its start arguments.
            string binPath = string.Format("\\\"{0}\\\" {1} \\\"{2}\\\"", Path.Combine(appDirectory, service + ".exe"), configType, dataDirectory);
            Success = WindowsTool.Run(logger, false, "sc.exe", string.Format("create {0} binPath= \"{1}\" start= auto", service, binPath))
                      && WindowsTool.Run(logger, false, "sc.exe", "start " + service);
         }
         else
         {
            // A service that is not running fails to stop; that is only logged.
            if (!WindowsTool.Run(logger, false, "sc.exe", "stop " + service)) logger.Info("Service [{0}] was not stopped", service);
            Success = WindowsTool.Run(logger, false, "sc.exe", "delete " + service);
         }
      }

      public void Dispose()
      {
      }
   }

   public class InstallSIRouter : InstallService
   {
      public InstallSIRouter(Logger logger, string appDirectory, string dataDirectory, Config.ConfigTypes configType, Config.InstallationType installationType)
         : base("SIRouter", logger, appDirectory, dataDirectory, configType, installationType)
      {
      }
   }

   public class InstallMCService : InstallService
   {
      public InstallMCService(Logger logger, string appDirectory, string dataDirectory, Config.ConfigTypes configType, Config.InstallationType installationType)
         : base("MCService", logger, appDirectory, dataDirectory, configType, installationType)
      {
      }
   }
}
