using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using NLog;
using NLog.Targets;
using NLog.Layouts;
using NLog.Config;
using System.Net.NetworkInformation;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using MCLicenceCheckUtilities;
using System.Diagnostics;
using System.Reflection;


namespace PELSATOR
{
   [ComVisible(true)]
   [Guid("1a982ea6-9884-4764-8d67-f86a2b5db42a")]
   public class RunTime
   {
      private static Logger logger { get; set; }
      /// <summary>
      /// Static so the value computed on the first call survives until the second call, provided
      /// both calls use the same loaded assembly.
      /// </summary>
      public static string VariablesNewValues { get; set; }
      private Config.ConfigTypes configType { get; set; }

      /// <summary>
      /// Returns the length of the new variable string on the first call, so the caller can size
      /// its buffer, and 0 on the second. returnVal is set only on the first call.
      /// </summary>
      public int RunTimeExecute(int window, string variables, string state, int callback, ref int returnVal, ref string newVariables, bool firstIteration)
      {
         StringBuilder sb = new StringBuilder();
         sb.AppendLine("Starting.");
         sb.AppendLine(string.Format("Variables = {0}",variables));
         // Overwrites the previous run's log file before NLog starts appending to the same path.
         if (!Directory.Exists(@"C:\TortaTra")) Directory.CreateDirectory(@"C:\TortaTra");
         File.WriteAllText(@"C:\TortaTra\IATortaTra.log", sb.ToString());

         RunTimeCallback callBackMethod = null;
         string DataFolder = @"C:\TortaTra";
         startLogging(DataFolder);
         logger.Info("Variables =[{0}]", variables);
         logger.Info("State = [{0}]", state);
         logger.Info("callback = [{0}]", callback);

         // A zero callback means the installer gave no progress function. Every later progress
         // call is skipped while callBackMethod is null.
         if (callback != 0)//try to get the callback method
         {
            try
            {
                // Converting an int to a pointer keeps only 32 bits of the address.
                IntPtr callbackMethodAddress = new IntPtr(callback);
                callBackMethod = (RunTimeCallback)Marshal.GetDelegateForFunctionPointer(
                                     callbackMethodAddress,
                                     typeof(RunTimeCallback));
            }
            catch(Exception ep)
            {
                logger.Error(ep, "Unable to set callbackMethod");
            }
         }

         if (firstIteration) 
         {
            logger.Info(">>>>>> First time iteration... <<<<<<");
            try
            {
                if(callBackMethod != null)
                    callBackMethod.Invoke((int)SmartPositions.information, "TortaTra installation ...");
            }
            catch (Exception ce)
            {
                logger.Error(ce, "Unable to perform callback.");
            }

            // sometimes the variables are messed up and have commas in middle of variables, so we replace the "," contained in "" with * to make csv strings correct again
            //Example:  ..."TORTATRASERVICES","Microsoft SQL Server 2008 Native Client,Microsoft SQL Server Browser,MSSQLSERVER,SQLSERVERAGENT,SQLWriter",..
            char[] varChar = variables.ToCharArray();
            // Tracks whether the scan is outside a quoted section. Each double quote flips it, and
            // a comma inside quotes becomes '*' so the split on commas keeps the value whole. An
            // odd number of quotes leaves the rest of the string treated as quoted.
            bool outsideQuotes = true;
            for (int i = 0; i < varChar.Length; i++)
            {
                if (varChar[i].ToString() == "\"")
                {
                    outsideQuotes = !outsideQuotes;
                }
                if (!outsideQuotes && varChar[i].ToString() == ",")
                {
                    varChar[i] = '*';
                }
            }
            string vars = new string(varChar);

            Dictionary<string, string> values = new Dictionary<string, string>();

            // split the variable into key value pairs by
            string[] vs;
            string name;
            try
            {
                // Items are expected in name,value pairs: even indexes are keys and odd indexes
                // are values. Quote characters stay attached to both keys and values.
                vs = vars.Split(new char[] { ',' });
                //remove the "var1" from "var1","value1"
                name = vars.Substring(0, variables.IndexOf(','));

                // now we have "varname1","varvale1","varname2","varvalue2" ...
                // lets create key value pers and add them to dict
                for (int i = 0; i < vs.Length; i++)
                {
                    // A one-item list throws here before anything is added.
                    if (i == 0) values.Add(vs[i], vs[i + 1].Replace("*", ","));
                    else
                    {
                        // An odd-length list makes the last even index read vs[i + 1] out of
                        // range. The catch then keeps the pairs already added.
                        if (i % 2 == 0 && i < vs.Length)  // since we know if we skip 2 e.g. from 0 to 2 then 2 to 4 we will find a key, i.e if i being 2 will be a key value
                        {
                            // When a key repeats, the first value wins and later ones are only
                            // logged.
                            if (!values.ContainsKey(vs[i]))
                            {
                                values.Add(vs[i], vs[i + 1].Replace("*", ","));
                            }
                            else logger.Info("A duplicate 'currentVariable' exists [{0}]", vs[i]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to extract variables");
            }

            //extract the variable name from the 'state'
             name = state.Trim().Split(' ').LastOrDefault().Trim(new char[] { '"' }).Trim();

            //get the passed var value
            string passedVarValue = string.Empty;
            // Lookups are by the exact stored key. Keys that still carry their quotes will not
            // match the unquoted names used below, and a failed lookup leaves the out value null.
            values.TryGetValue(name.ToUpper(), out passedVarValue);

            logger.Info("Passed Variable Name = [{0}]", name);
            logger.Info("Passed Variable Value = [{0}]", passedVarValue);

            ///////////////////////////////////////////Setting variables form here/////////////////////////////////////////////////////////////

            //convert the name variable to upper since Astro keeps it always upper
            name = name.ToUpper();


            //get the Installation folder
            string AppDirectory = "";

            values.TryGetValue("TORTATRAAPPDIRECTORY", out AppDirectory);
            // TryGetValue sets a missing key to null, which is read as an empty folder.
            AppDirectory = (AppDirectory ?? "").Replace("\"", ""); //Remove the leading ""
            logger.Info("AppDirectory = [{0}]", AppDirectory);


            //get the Data folder
            string DataDirectory = "";

            values.TryGetValue("TORTATRADATADIRECTORY", out DataDirectory);
            DataDirectory = (DataDirectory ?? "").Replace("\"", ""); //Remove the leading ""
            logger.Info("DataDirectory = [{0}]", DataDirectory);


            //get 64-bit
            bool isWin64bit = true;

            string isWin64 = "";

            values.TryGetValue("ISWIN64BIT", out isWin64);
            // Anything other than TRUE in any letter case, including a quoted "TRUE" or a missing
            // flag, counts as a 32-bit system.
            if (isWin64?.ToUpper() != "TRUE") isWin64bit = false;

            logger.Info("isWin64bit = [{0}]", isWin64bit);

             //get the Version
            string Version = "";

            values.TryGetValue("VERSION", out Version);
            logger.Info("Version being installed = [{0}]",Version);

            // The matching branch writes its result back under the same name it was called with.
            // Any other name changes nothing and returns the variables as parsed.
            switch (name)
            {
                case "MCBRIDGELICENCECHECK":
                    if(callBackMethod != null)
                        callBackMethod.Invoke((int)SmartPositions.Preambule, "Preparing to install TortaTra ...");

                    logger.Info("###### Checking licence ... ######");
                    try
                    {
                        using (LicenceCheck lc = new LicenceCheck(Version, true, AppDirectory, DataDirectory, logger))
                        {
                            // Keys assigned with the indexer are added if missing and overwritten
                            // if present, so they appear in the output either way.
                            values["MCBRIDGELICENCECHECKEXITCODE"] = lc.MCBRIDGELicenceCheckExitCode.ToString();
                            if (lc.MCBRIDGELicenceCheckExitCode == 0) values["MCBRIDGELICENCECHECK"] = "\"Success\"";
                            else values["MCBRIDGELICENCECHECK"] = "\"Check Failed\"";
                            values["TORTATRASUPPORTVALID"] = lc.MCSupportvalid.ToString();
                            values["TORTATRAOLDLICENCEDETECTED"] = lc.MCOldLicenceDetected.ToString();
                            values["SUPPORTVERSIONMATCHES"] = lc.SupportVersionsMatches.ToString();
                            values["MCINSTALLEDDATE"] = string.Format("\"{0}\"", lc.MCInstalledDate);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Unable to perform LicenceCheck");
                    }
               
                    if (callBackMethod != null)
                        callBackMethod.Invoke((int)SmartPositions.MCService, "Preparing to install TortaTra ...");
                    break;
                case "SETPERMISSIONS":
                    logger.Info("##### Setting permissions ... ######");
                    using (SetPermissions perms = new SetPermissions(AppDirectory,
                                                                     isWin64bit,
                                                                     logger))
                    {
                        values["SETPERMISSIONS"] = perms.Success.ToString();
                    }
                    break;
                case "INSTALLSERVICES":
                    logger.Info("##### Install Services ...######");

                    string computerRole = "";
                    values.TryGetValue("MCCOMPUTERROLE", out computerRole);
                    // Any role other than STANDALONE or SERVER, or a missing role, falls back to
                    // DEVELOPMENT.
                    configType = Config.ConfigTypes.DEVELOPMENT;
                    if (computerRole?.ToUpper() == "STANDALONE") configType = Config.ConfigTypes.STANDALONE;
                    if (computerRole?.ToUpper() == "SERVER") configType = Config.ConfigTypes.SERVER;

                    bool Success = false;
                    //Install SIRouter
                    logger.Info("###### Install SI Router. ######");
                    using (InstallSIRouter ISR = new InstallSIRouter(logger, AppDirectory, DataDirectory, configType, Config.InstallationType.INSTALLATION))
                    {
                        Success = ISR.Success;
                    }
                    // A DEVELOPMENT role installs only the SI Router. For other roles the
                    // MCService result overwrites Success, so a failed router with a working
                    // MCService still reports True.
                    if (configType != Config.ConfigTypes.DEVELOPMENT)//if not development install MCService
                    {
                        if (callBackMethod != null)
                            callBackMethod.Invoke((int)SmartPositions.MCService, "Installing MCService...");

                        //Install MCService
                        logger.Info("###### Install MCService. ######");
                        using (InstallMCService IMCS = new InstallMCService(logger, AppDirectory, DataDirectory, configType, Config.InstallationType.INSTALLATION))
                        {
                            Success = IMCS.Success;
                        }
                    }

                    values["INSTALLSERVICES"] = string.Format("\"{0}\"",Success);
                    break;

                case "UNINSTALLSERVICES":
                    logger.Info("###### Un-Install Services ... ######");

                    // The variable declared in the INSTALLSERVICES case is reused here. It is
                    // reassigned before use, because switch cases share one scope.
                    values.TryGetValue("MCCOMPUTERROLE", out computerRole);
                    configType = Config.ConfigTypes.DEVELOPMENT;
                    if (computerRole?.ToUpper() == "STANDALONE") configType = Config.ConfigTypes.STANDALONE;
                    if (computerRole?.ToUpper() == "SERVER") configType = Config.ConfigTypes.SERVER;

                    Success = false;

                    logger.Info(">>>>UnInstall SI Router.");
                    using (InstallSIRouter ISR = new InstallSIRouter(logger, AppDirectory, DataDirectory, configType, Config.InstallationType.UNINSTALLATION))
                    {
                        Success = ISR.Success;
                        if (Success) logger.Info("Un-Installed SI Router");
                        else logger.Error("Un-Install SI Router failed");
                    }

                    if (callBackMethod != null)
                        callBackMethod.Invoke((int)SmartPositions.TortaTraApp, "Un-Installing MCService...");

                    logger.Info(">>>>UnInstall MCService.");
                    // Uninstall always attempts MCService, whatever the role, and the reported
                    // result reflects only this last step.
                    using (InstallMCService IMCS = new InstallMCService(logger, AppDirectory, DataDirectory, configType, Config.InstallationType.UNINSTALLATION))
                    {
                        Success = IMCS.Success;
                        if (Success) logger.Info("Un-Installed MCService");
                        else logger.Error("Un-Install MCService failed");
                    }

                    values["UNINSTALLSERVICES"] = string.Format("\"{0}\"", Success);
                    break;

                case "SETUPWEBSITE":
                        logger.Info("##### Setting up Website ... ######");
                        using (SetupWebSite websiteSetup = new SetupWebSite(AppDirectory,
                                                                         isWin64bit,
                                                                         logger))
                        {
                            values["SETUPWEBSITE"] = websiteSetup.Success.ToString();
                        }
                        break;
                default:
                        break;
            }
            /////////////////////////////////////////////////////////////////////////////////////////////////////////////

            string newv = "";
            string newvars = "";
            int counter = 0;
            // Rebuilds a flat key,value,key,value list in dictionary order. Quotes in keys and
            // values are kept as they are.
            foreach (KeyValuePair<string, string> val in values)
            {
                newv = string.Format("{0},{1}", val.Key, val.Value);//from "MCVARIABLEA","MCBRIDGE" yields MCVARIABLEA,MCBRIDGE

                // The first pair starts the string with no leading comma. With no pairs at all,
                // the result is an empty string.
                if (counter == 0) newvars = newv;//first time get rid of the preceding ","
                else newvars = string.Format("{0},{1}", newvars, newv);

                counter++;
            }
            if(callBackMethod != null)
                callBackMethod.Invoke((int)SmartPositions.MCTortaTra, "Almost done ...");

            logger.Info("New Values = [{0}]", newvars);

            VariablesNewValues = newvars;

            if (callBackMethod != null)
                callBackMethod.Invoke((int)SmartPositions.Statistics, "All Done");

            returnVal = 0;
            return VariablesNewValues.Length;
         }
         else //second time run, set the variables and exit
         {
            if (callBackMethod != null)
                callBackMethod.Invoke((int)SmartPositions.Statistics, "All Done");

            logger.Info(">>>>>> Second iteration. <<<<<<");
            logger.Info("-------------------------------");
            // If the static was never set in this process, the caller receives null.
            newVariables = VariablesNewValues;
            return 0;
         }
      }


      /// <summary>
      /// Start NLog logging
      /// </summary>

      private Boolean startLogging(string DataFolder)
      {
         Boolean isSettingSet = false;

         string directory = DataFolder;
         // A null or empty folder falls back to the same folder that RunTimeExecute already uses.
         if (string.IsNullOrEmpty(directory)) directory = @"C:\TortaTra";

         try
         {
            //configure NLog
            FileTarget fileTarget = new FileTarget();
            fileTarget.Layout = "${longdate} ${machineName} ${callsite} ${message} ${exception:format=tostring}";
            fileTarget.FileName = Path.Combine(directory, @"IATortaTra.log");//plants the log file in the data folder
            // The file is reopened on every write, so the file written directly before logging
            // started, or written again on failure, is never held locked.
            fileTarget.KeepFileOpen = false;
            // This replaces the whole NLog configuration for the process with this single file
            // target.
            SimpleConfigurator.ConfigureForTargetLogging(fileTarget, LogLevel.Trace);

            logger = LogManager.GetCurrentClassLogger();
            // Fatal level is used so these header lines pass any level filter.
            logger.Fatal("");
            logger.Fatal(">>>>>>>>>>>>>>>>>>>>> MCBridge <<<<<<<<<<<<<<<<");
            logger.Fatal("Program Version from assembly is [{0}]", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

            isSettingSet = true;
         }
         catch(Exception ex)
         {
            //oh boy we can log this
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Unable to start MCBridge Logging.");
            sb.AppendLine(ex.Message);
            // If logging fails to start, logger stays null, and the caller's next logger.Info
            // throws.
            File.WriteAllText(Path.Combine(directory, @"IATortaTra.log"),sb.ToString());
         }
         return isSettingSet;
      }
   }
}
