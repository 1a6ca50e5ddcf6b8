namespace PELSATOR
{
   public static class Config
   {
      /// <summary>
      /// The computer's role, read from MCCOMPUTERROLE.
      /// </summary>
      public enum ConfigTypes
      {
         DEVELOPMENT,
         STANDALONE,
         SERVER
      }

      public enum InstallationType
      {
         INSTALLATION,
         UNINSTALLATION
      }
   }
}
