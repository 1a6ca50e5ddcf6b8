using System;
using NLog;

namespace PELSATOR
{
   /// <summary>
   /// Grants the local Users group modify rights on the application folder and everything below it.
   /// </summary>
   public class SetPermissions : IDisposable
   {
      public bool Success { get; private set; }

      public SetPermissions(string appDirectory, bool isWin64bit, Logger logger)
      {
         Success = WindowsTool.Run(logger, isWin64bit, "icacls.exe",
                                   string.Format("\"{0}\" /grant Users:(OI)(CI)M /T", appDirectory));
      }

      public void Dispose()
      {
      }
   }
}
