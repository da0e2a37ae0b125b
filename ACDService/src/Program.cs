/*
 * Runs the program either as a Windows service or as a console command. When the process is not
 * interactive, it hands a single service instance to the service manager. In a console, it joins
 * all arguments into one string and treats that string as a command. Install and uninstall run the
 * framework installer on this assembly's path. Start and stop look for an installed service named
 * exactly ACDService and drive it through a service controller. Any other argument string does
 * nothing.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;

namespace ACDService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // The handler is empty, so unhandled exceptions are not logged here.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomainUnhandledException);

            // When started by the service manager, the process is not interactive and runs as a
            // service. Otherwise, the arguments select a console action.
            if (!Environment.UserInteractive)
            {
         
                // running as service
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new ACDServiceNS.ACDService() };
                // ServiceBase.Run blocks until the service manager has stopped the services in the
                // array, so this return ends Main only after shutdown.
                ServiceBase.Run(ServicesToRun);
                return;
            }

           // running as console 
            var arguments = string.Concat(args);
            // The arguments are joined without separators, so the two arguments "-inst" and "all"
            // also match "-install", while "-install -start" becomes "-install-start" and matches
            // no case.
            switch (arguments)
            {
                case "-install":
                    // InstallHelper runs the installer classes found in the assembly at this path.
                    // An exception it throws is not caught here, so it reaches the empty handler
                    // and the process ends.
                    System.Configuration.Install.ManagedInstallerClass.InstallHelper(new string[] { System.Reflection.Assembly.GetExecutingAssembly().Location });
                    return;
                case "-uninstall":
                    // The /u switch makes InstallHelper run the same installers in uninstall mode.
                    System.Configuration.Install.ManagedInstallerClass.InstallHelper(new string[] { "/u", System.Reflection.Assembly.GetExecutingAssembly().Location });
                    return;
                case "-stop":
                    // The scan only checks that a service with this exact, case-sensitive name is
                    // installed. When none is, nothing happens and nothing is printed.
                    System.ServiceProcess.ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();
                    foreach (System.ServiceProcess.ServiceController oService in services)
                        if (oService.ServiceName == "ACDService")
                           try
                            {
                                // A new controller is opened by name rather than reusing oService.
                                System.ServiceProcess.ServiceController myService = new System.ServiceProcess.ServiceController("ACDService");
                                // Only a running service is stopped. A service in any other state,
                                // such as starting or already stopping, is left alone without a
                                // message.
                                if (myService.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                                {
                                    myService.Stop();
                                    // Waits with no timeout for the new status. A failure is shown
                                    // on the console.
                                    myService.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Failed to stop ACDService: " + ex.Message);
                            }
                    return;
                case "-start": 
                    System.ServiceProcess.ServiceController[] services1 = System.ServiceProcess.ServiceController.GetServices();
                    foreach (System.ServiceProcess.ServiceController oService in services1)
                        if (oService.ServiceName == "ACDService")
                            try
                            {
                                System.ServiceProcess.ServiceController myService = new System.ServiceProcess.ServiceController("ACDService");
                                // Only a fully stopped service is started. Any other state is
                                // skipped silently.
                                if (myService.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                                {
                                    myService.Start();
                                    // As in the stop case, this wait has no timeout, so a service
                                    // that never reaches Running keeps the console waiting.
                                    myService.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running);
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Failed to start ACDService: " + ex.Message);
                            }
                    // Leaving the switch ends Main, which has the same effect as the returns in
                    // the other cases.
                    break;
                
            }
        }

        static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        }
    }
}
