using System;
using System.IO;
using System.Text.RegularExpressions;
using PELSATOR;
using Xunit;

namespace Tests
{
   /// <summary>
   /// Runs each step as the setup program does: RunTimeExecute once to do it, then again to
   /// collect the new variables. windir points at the stand-in tools in stubs/windows, which keep
   /// their state in a new folder for each test.
   /// </summary>
   public class RunTimeTests : IDisposable
   {
      /// <summary>
      /// xUnit builds a new instance for each test, so each test gets its own empty state folder.
      /// </summary>
      private readonly string state = Path.Combine(Path.GetTempPath(), "pelsator-tests-" + Guid.NewGuid().ToString("N"));
      private readonly string appDirectory;
      private readonly string dataDirectory;

      public RunTimeTests()
      {
         appDirectory = Directory.CreateDirectory(Path.Combine(state, "app")).FullName;
         dataDirectory = Directory.CreateDirectory(Path.Combine(state, "data")).FullName;
         Environment.SetEnvironmentVariable("STUBS_STATE", state);
         Environment.SetEnvironmentVariable("windir", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/windows")));
      }

      public void Dispose()
      {
         Directory.Delete(state, true);
      }

      private static string Execute(string variables, string step)
      {
         RunTime runTime = new RunTime();
         int returnVal = -1;
         string newVariables = null;
         string stateString = string.Format("Plug-In \"{0}\"", step);
         // The first call, with true, must already succeed (returnVal 0); its result is the length
         // of the new variable string.
         int length = runTime.RunTimeExecute(0, variables, stateString, 0, ref returnVal, ref newVariables, true);
         Assert.Equal(0, returnVal);
         // The second call, with false, returns 0 and fills newVariables, whose length must match
         // the one reported by the first call.
         Assert.Equal(0, runTime.RunTimeExecute(0, variables, stateString, 0, ref returnVal, ref newVariables, false));
         Assert.Equal(length, newVariables.Length);
         return newVariables;
      }

      private string Execute(string step, string role = "SERVER", string win64 = "FALSE", string app = null)
      {
         // Folder values are quoted so that a comma inside a path does not split the entry.
         return Execute(string.Format("TORTATRAAPPDIRECTORY,\"{0}\",TORTATRADATADIRECTORY,\"{1}\",ISWIN64BIT,{2},VERSION,1.0,MCCOMPUTERROLE,{3}",
                                      app ?? appDirectory, dataDirectory, win64, role), step);
      }

      private static string Value(string variables, string name)
      {
         // A quoted value keeps its quotes: in A,"x,y",B,1 the value of A is "x,y" with the
         // quotes, and the value of B is 1.
         return Regex.Match(variables, "(?:^|,)" + name + ",(\"[^\"]*\"|[^,]*)").Groups[1].Value;
      }

      private string Service(string name)
      {
         string file = Path.Combine(state, "services", name);
         return File.Exists(file) ? File.ReadAllText(file) : null;
      }

      [Fact]
      public void UnknownStepHandsBackTheVariablesAsParsed()
      {
         string variables = "TORTATRAAPPDIRECTORY,\"C:\\Program Files\\a,b\",TORTATRADATADIRECTORY,C:\\Data,ISWIN64BIT,TRUE,"
                            + "TORTATRASERVICES,\"MSSQLSERVER,SQLWriter\",VERSION,1.0,ISWIN64BIT,FALSE";
         // Of the two ISWIN64BIT entries, only the first comes back; quoted values containing
         // commas come back unchanged.
         Assert.Equal("TORTATRAAPPDIRECTORY,\"C:\\Program Files\\a,b\",TORTATRADATADIRECTORY,C:\\Data,ISWIN64BIT,TRUE,"
                      + "TORTATRASERVICES,\"MSSQLSERVER,SQLWriter\",VERSION,1.0",
                      Execute(variables, "NOSUCHSTEP"));
      }

      [Fact]
      public void LicenceCheckFails()
      {
         string result = Execute("MCBRIDGELICENCECHECK");
         Assert.Equal("\"Check Failed\"", Value(result, "MCBRIDGELICENCECHECK"));
         Assert.NotEqual(0, int.Parse(Value(result, "MCBRIDGELICENCECHECKEXITCODE")));
      }

      [Fact]
      public void SetPermissionsGrantsUsersModifyOnAnExistingFolderOnly()
      {
         Assert.Equal("True", Value(Execute("SETPERMISSIONS"), "SETPERMISSIONS"));
         Assert.Equal(appDirectory + " Users:(OI)(CI)M\n", File.ReadAllText(Path.Combine(state, "icacls")));
         Assert.Equal("False", Value(Execute("SETPERMISSIONS", app: Path.Combine(state, "missing")), "SETPERMISSIONS"));
      }

      [Fact]
      public void SetupWebSiteAddsTheApplicationOnce()
      {
         Assert.Equal("True", Value(Execute("SETUPWEBSITE", win64: "TRUE"), "SETUPWEBSITE"));
         Assert.Equal("Default Web Site/TortaTra " + appDirectory + "\n", File.ReadAllText(Path.Combine(state, "appcmd")));
         // Adding the same application a second time fails, and the step reports False.
         Assert.Equal("False", Value(Execute("SETUPWEBSITE", win64: "TRUE"), "SETUPWEBSITE"));
      }

      [Fact]
      public void ToolThatCannotBeStartedFailsTheStep()
      {
         // With no tool at this path the process cannot start, and WindowsTool.Run turns that into
         // False.
         Environment.SetEnvironmentVariable("windir", Path.Combine(state, "nowindows"));
         Assert.Equal("False", Value(Execute("SETUPWEBSITE"), "SETUPWEBSITE"));
      }

      [Fact]
      public void InstallServicesRegistersAndStartsTheServicesOfTheRole()
      {
         // The services steps report a quoted True, unlike the plain True of the other steps.
         Assert.Equal("\"True\"", Value(Execute("INSTALLSERVICES"), "INSTALLSERVICES"));
         foreach (string name in new[] { "SIRouter", "MCService" })
         {
            Assert.Equal(string.Format("RUNNING\n\"{0}\" SERVER \"{1}\"\n", Path.Combine(appDirectory, name + ".exe"), dataDirectory), Service(name));
         }

         // Clearing the records lets the next assertions see only what the DEVELOPMENT run
         // installs.
         Directory.Delete(Path.Combine(state, "services"), true);
         Assert.Equal("\"True\"", Value(Execute("INSTALLSERVICES", role: "DEVELOPMENT"), "INSTALLSERVICES"));
         Assert.NotNull(Service("SIRouter"));
         Assert.Null(Service("MCService"));

         // Missing folders, 64-bit flag and role read as empty, 32-bit and DEVELOPMENT.
         Directory.Delete(Path.Combine(state, "services"), true);
         Assert.Equal("\"True\"", Value(Execute("VERSION,1.0", "INSTALLSERVICES"), "INSTALLSERVICES"));
         // With no application folder the binPath is just the bare executable name, and the data
         // folder is empty.
         Assert.Equal("RUNNING\n\"SIRouter.exe\" DEVELOPMENT \"\"\n", Service("SIRouter"));
         Assert.Null(Service("MCService"));
      }

      [Fact]
      public void UninstallServicesRemovesWhatIsInstalled()
      {
         // Nothing is installed yet, so deleting the services fails and the step reports False.
         Assert.Equal("\"False\"", Value(Execute("UNINSTALLSERVICES"), "UNINSTALLSERVICES"));
         Assert.Equal("\"False\"", Value(Execute("VERSION,1.0", "UNINSTALLSERVICES"), "UNINSTALLSERVICES"));
         Execute("INSTALLSERVICES");
         Assert.Equal("\"True\"", Value(Execute("UNINSTALLSERVICES"), "UNINSTALLSERVICES"));
         Assert.Null(Service("SIRouter"));
         Assert.Null(Service("MCService"));
      }
   }
}
