// Stand-in for the maker's licence library, which no registry serves. It always refuses: no
// version, folder, setting, date or key makes it pass.
using System;
using NLog;

namespace MCLicenceCheckUtilities
{
   public class LicenceCheck : IDisposable
   {
      public int MCBRIDGELicenceCheckExitCode { get; private set; }
      public bool MCSupportvalid { get; private set; }
      public bool MCOldLicenceDetected { get; private set; }
      public bool SupportVersionsMatches { get; private set; }
      public string MCInstalledDate { get; private set; }

      public LicenceCheck(string version, bool install, string appDirectory, string dataDirectory, Logger logger)
      {
         MCBRIDGELicenceCheckExitCode = 1;
         MCSupportvalid = false;
         MCOldLicenceDetected = false;
         SupportVersionsMatches = false;
         MCInstalledDate = string.Empty;
         logger.Warn("Licence check stand-in refused version [{0}] in [{1}]: no licence can be checked here.", version, appDirectory);
      }

      public void Dispose()
      {
      }
   }
}
