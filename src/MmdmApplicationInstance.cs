/*
 * Before the service is installed, reads "/username" and "/password" switches from the process
 * command line into the install configuration, then continues with the base installation.
 */
using Opc.Ua.Configuration;

namespace Belnelia.BPC.OpcUa.Server
{
    public class MmdmApplicationInstance : ApplicationInstance
    {
        protected override void OnBeforeInstallService()
        {
            InstalledApplication installConfig = InstallConfig;
            if (installConfig != null)
            {
                // Look for commands on the install line
                string[] args = System.Environment.GetCommandLineArgs();

                // Remove the path, if it exists (this is the 0 argument)
                if (args.Length > 1)
                {
                    System.Collections.Generic.Dictionary<string, string> cmds = new System.Collections.Generic.Dictionary<string, string>();

                    // Find Commands
                    for (int i = 1; i < args.Length; i++)
                    {
                        string cmd = args[i];
                        if (!string.IsNullOrEmpty(cmd))
                        {
                            // Splits at the first colon. The key is lowercased and the value is
                            // kept as written, so "/UserName:svc" gives key "/username" and value
                            // "svc". A colon at the start or end stores the whole lowercased
                            // argument as a key, so "/password:" does not match.
                            int pos = args[i].IndexOf(":");
                            if (pos != -1 && pos > 0 && pos < cmd.Length - 1)
                            {
                                // A repeated switch overwrites the earlier one.
                                cmds[cmd.Substring(0, pos).ToLower()] = cmd.Substring(pos + 1);
                            }
                            else
                            {
                                cmds[cmd.ToLower()] = string.Empty;
                            }
                        }
                    }

                    // Username    
                    string username = "";
                    // The configuration is changed only when the switch is present.
                    if (cmds.TryGetValue("/username", out username))
                    {
                        installConfig.ServiceUserName = username;
                    }

                    // Password   
                    string password = "";
                    if (cmds.TryGetValue("/password", out password))
                    {
                        installConfig.ServicePassword = password;
                    }
                }
            }

            base.OnBeforeInstallService();
        }
    }
}
