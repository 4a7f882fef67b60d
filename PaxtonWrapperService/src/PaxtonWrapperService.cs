/*
 * Hosts a PaxtonWrapper inside a Windows service and registers that service for installation.
 * Starting the service creates a wrapper and connects it. Pausing and stopping disconnect it, and
 * continuing reconnects the same instance. The installer sets the service to run as LocalSystem
 * with automatic start, and starts it once installation finishes.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using Jalsavex.Paxton.PaxtonWrapper;


namespace Jalsavex.Paxton.PaxtonWrapperService  {
  /// <summary>
  /// Windows service implementation of the PaxtonWrapper.
  /// </summary>
  partial class PaxtonWrapperService : ServiceBase {
    /// <summary>
    /// Null until OnStart runs, and set back to null by OnStop.
    /// </summary>
    private PaxtonWrapper.PaxtonWrapper d_wrapper;

    public PaxtonWrapperService() {
      // Must equal the installer's ServiceName and the name passed to ServiceController, or the
      // installer registers or starts a different service.
      ServiceName = "PaxtonWrapper Service";
      EventLog.Log = "Application";
      CanHandlePowerEvent = false;
      CanHandleSessionChangeEvent = false;
      // Enables OnPause and OnContinue, which disconnect and reconnect the existing wrapper rather
      // than creating a new one.
      CanPauseAndContinue = true;
      CanShutdown = false;
      CanStop = true;
    }

    static void Main() {
      Run(new PaxtonWrapperService());
    }

    protected override void Dispose(bool disposing) {
      base.Dispose(disposing);
    }

    protected override void OnStart(string[] args) {            
      d_wrapper = new PaxtonWrapper.PaxtonWrapper();
      d_wrapper.connect();
      base.OnStart(args);
    }

    protected override void OnStop() {
      d_wrapper.disconnect();
      // Dropped so that a later OnStart builds a fresh wrapper.
      d_wrapper = null;
      base.OnStop();
    }

    protected override void OnPause() {   
      d_wrapper.disconnect();
      base.OnPause();
    }

    protected override void OnContinue() {
      d_wrapper.connect();
      base.OnContinue();
    }
  }
  // /PaxtonWrapperService

  [System.ComponentModel.RunInstaller(true)]
  public class WindowsServiceInstaller : Installer {
    public WindowsServiceInstaller() {      
        // Instantiate installers for process and services
      ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
      ServiceInstaller serviceInstaller = new ServiceInstaller();
      
             // The service runs under the system
      processInstaller.Account = ServiceAccount.LocalSystem;
      // LocalSystem needs no credentials, so both stay null.
      processInstaller.Username = null;
      processInstaller.Password = null;
      
             // The service name must match the name given to ServiceBase::ServiceName.
      serviceInstaller.DisplayName = "Jalsavex PaxtonWrapper Service";
      serviceInstaller.StartType = ServiceStartMode.Automatic;
      serviceInstaller.Description = "Service to allow communication between Jalsavex Surveillance Systems and the Paxton net2 Access Control System.";
      serviceInstaller.ServicesDependedOn = null;
      serviceInstaller.ServiceName = "PaxtonWrapper Service";
           
      Installers.Add(processInstaller);
      Installers.Add(serviceInstaller);

      // Runs after the installers added above have registered the service.
      AfterInstall += new InstallEventHandler(AfterInstallComplete);                             
    }

    private void AfterInstallComplete(object sender, InstallEventArgs e) {
      // Looks the service up by its registered name and starts it only if it is not already
      // running.
      using (ServiceController serviceController = new ServiceController("PaxtonWrapper Service"))
      if (serviceController.Status != ServiceControllerStatus.Running)
      {
          serviceController.Start();
      }
    }

  }// /WindowsServiceInstaller
}
