using System;
using System.IO;
using NLog;

namespace PELSATOR
{
   /// <summary>
   /// Adds the application folder to IIS as the application /TortaTra of the default web site.
   /// </summary>
   public class SetupWebSite : IDisposable
   {
      public bool Success { get; private set; }

      public SetupWebSite(string appDirectory, bool isWin64bit, Logger logger)
      {
         Success = WindowsTool.Run(logger, isWin64bit, Path.Combine("inetsrv", "appcmd.exe"),
                                   string.Format("add app /site.name:\"Default Web Site\" /path:/TortaTra /physicalPath:\"{0}\"", appDirectory));
      }

      public void Dispose()
      {
      }
   }
}
