/*
 * Starts the OPC UA server process after configuring logging. It then handles command-line
 * arguments, or runs as a service, or, when interactive, loads configuration, checks the
 * certificate, starts the server and shows its form until it closes. Exceptions are logged and, in
 * interactive runs, also shown in a dialog.
 */
using log4net;
using log4net.Core;
using Opc.Ua.Configuration;
using Opc.Ua.Server.Controls;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Belnelia.BPC.OpcUa.Server
{
  static class Program
  {
    private static readonly ILog diagnosticLog = LogManager.GetLogger(typeof(Program));

    /// <summary> The main entry point for the application. </summary>
    [STAThread]
    static void Main()
    {
      // Setup log4net for MMDM diagnostic logging
      GlobalContext.Properties["AppName"] = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
      // Loads the log4net settings from the executable's .config file and reloads them whenever
      // that file changes; AppName is set first so it is available as the configuration loads.
      log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(Assembly.GetEntryAssembly().Location + ".config"));

      int startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false, null);

      // create the UA server
      ApplicationInstance application = new MmdmApplicationInstance();
      application.ApplicationType = Opc.Ua.ApplicationType.Server;
      // Names the section of the application configuration that the server settings are loaded
      // from.
      application.ConfigSectionName = "AtOdmOpcUaServer";

      try
      {
        // process command line
        if (application.ProcessCommandLine(true))
        {
          // Returning here skips the closing Exiting log.
          LogHelper.Debug(diagnosticLog, false, "Processed command line arguments instead of starting the server.");
          return;
        }

        // start as a service
        if (!Environment.UserInteractive)
        {
          LogHelper.Debug(diagnosticLog, false, "Starting as a service (non-interactively).");
          application.StartAsService(new MmdmOpcUaServer());
          return;
        }

        LogHelper.Debug(diagnosticLog, false, "Starting interactively.");

        // enable visual styles
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // load the application configuration.
        application.LoadApplicationConfiguration(false);

        // check the application certificate.
        application.CheckApplicationInstanceCertificate(false, 0);

        // start the server.
        application.Start(new MmdmOpcUaServer());

        // run the application interactively.
        Application.Run(new ServerForm(application));
      }
      catch (Exception e)
      {
        LogHelper.Error(diagnosticLog, false, "An error occurred. {0}", e);
        // The dialog appears only in interactive runs; as a service the log is the only record.
        if (Environment.UserInteractive)
          ExceptionDlg.Show(application.ApplicationName, e);
      }

      LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount);
    }
  }
}
