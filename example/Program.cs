using System;
using PELSATOR;

namespace Example
{
   /// <summary>
   /// Does the setup program's part: calls RunTimeExecute once to run the step and size the new
   /// variable string, then again to collect it. The callback is 0, since a 64-bit process cannot
   /// hand the plug-in a 32-bit callback address.
   /// </summary>
   public static class Program
   {
      public static int Main(string[] args)
      {
         if (args.Length != 2)
         {
            Console.Error.WriteLine("Usage: Example <variables> <state>");
            return 1;
         }
         RunTime runTime = new RunTime();
         int returnVal = 0;
         string newVariables = null;
         int length = runTime.RunTimeExecute(0, args[0], args[1], 0, ref returnVal, ref newVariables, true);
         runTime.RunTimeExecute(0, args[0], args[1], 0, ref returnVal, ref newVariables, false);
         Console.WriteLine("Length = {0}", length);
         Console.WriteLine("New variables = {0}", newVariables);
         return 0;
      }
   }
}
