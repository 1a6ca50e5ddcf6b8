namespace PELSATOR
{
   /// <summary>
   /// Progress positions handed to the setup's progress callback, read as overall progress from
   /// 0 (nothing) to 100 (complete).
   /// </summary>
   public enum SmartPositions
   {
      information = 0,
      Preambule = 20,
      MCService = 40,
      TortaTraApp = 60,
      MCTortaTra = 80,
      Statistics = 100
   }
}
