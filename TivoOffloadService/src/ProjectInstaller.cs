/*
 * Wires the service's setup and removal into the installer framework, creating a log after the
 * designer-built installers. Install validates before registering the service. Commit starts the
 * service and sets its recovery actions. Before uninstall, the service is stopped, leftover files
 * are deleted and a registry subtree is removed. Errors in starting and in uninstall cleanup are
 * logged rather than rethrown, so setup continues past them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.IO;
using Microsoft.Win32;
using HPCommon;
using RalsaVan;
using TivoCommon;
using System.Collections;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TivoOffloadService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        private HpAppLog hpLog;
        public ProjectInstaller()
        {
            InitializeComponent();

            hpLog = new HpAppLog("HPTivoOffloadService");
        }

        public override void Install(IDictionary stateSaver)
        {
            // If this validation throws, base.Install is never reached and the service is not
            // registered.
            ValidationHelper.Validate(hpLog);
            base.Install(stateSaver);
        }

        public override void  Commit(IDictionary dict)
        {
            base.Commit(dict);


            
            try
            {
                // The name must match the ServiceName given to the service installer in
                // InitializeComponent.
                using (ServiceController sc = new ServiceController("HPTiVoOffloadService"))
                {

                
                    sc.Start();
                }
            }
            catch (Exception ex)
            {
                // A failed start is only logged; the recovery settings below are still applied.
                hpLog.Error("Install issue: " + ex.Message);
            }

            // With sc failure, the failure count resets after 30 seconds without failures, and
            // each of the first five failures restarts the service after 5000 ms.
            RalsaVan.Utils.RunCommand("sc", "failure HPTiVoOffloadService reset= 30 actions= restart/5000/restart/5000/restart/5000/restart/5000/restart/5000", true, hpLog);
        }


        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);

            

            // A service that is already stopped is not stopped again. An exception from Stop or
            // RemoveFiles skips every later cleanup step; it is logged here and uninstall goes on.
            try
            {
                using (ServiceController sc = new ServiceController("HPTiVoOffloadService"))
                {

                
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();               
                    }
                }

                RemoveFiles();
                CleanRegistry();
            }
            catch (Exception ex)
            {
                hpLog.Error("Uninstall issue: " + ex.Message);
            }
        }

        private void KillMSSService()
        {
            try
            {
                //check if some strange things happened, and MSS process is still working
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("HpmssService"))
                {
                    hpLog.Warn("HPMSSService did not stop in time, killing the process.  PID=" + p.Id);
                    p.Kill();
                }
            }
            catch (Exception ex)
            {
                hpLog.Error(ex.Message);
            }
        }

        private void CleanRegistry()
        {
            try
            {
                // Removes the key together with all its subkeys; as the final uninstall step, a
                // failure here is only logged.
                RegistryHelper.DeleteKeyRecursive("Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload");
            }
            catch (Exception ex)
            {
                hpLog.Error("Unable to cleanup registry: " + ex.Message);
            }
        }

        private void RemoveFiles()
        {
            string eulaMarker = Path.Combine(HPEnv.ProgDir, "HomeServerConsole\\addins\\TivoConsoleAddin\\EULADone");

            try
            {
                // If the temp cleanup throws, the two files below are left in place.
                TivoCommon.TivoCommon.CleanupTempDir(hpLog);       

                // Each delete is guarded by an existence check, so a file that is already gone is
                // not treated as an error.
                if (File.Exists(TivoCommon.TivoCommon.SEASON_XML_PATH))
                {
                    File.Delete(TivoCommon.TivoCommon.SEASON_XML_PATH);
                }           

                if (File.Exists(eulaMarker))
                {
                    File.Delete(eulaMarker);
                }
            }
            catch (Exception ex)
            {
                hpLog.Error(ex.Message);
                throw;
            }
        }


    }
}
