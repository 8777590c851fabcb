/*
 * Hosts the server as a Windows service: Main hands a DnsService to the service control manager,
 * whose start and stop callbacks start and stop the Cache. The installer class registers it to run
 * as LocalSystem with a manual start type.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

class DnsService : ServiceBase
{
  public DnsService()
  {
    // This is the name set on the running service; the installer below registers a service name of
    // its own.
    ServiceName = "DNS Server";
  }
  protected override void OnStart( string[] args )
  {
    Cache.Start();
  }
  protected override void OnStop()
  { 
    Cache.Stop();
  }
}

class DnsServerMain
{ public static void Main()
  { ServiceBase.Run( new DnsService() );
  }
}

[RunInstaller(true)]
public class MyProjectInstaller : Installer
{
    private ServiceInstaller SI;
    private ServiceProcessInstaller PI;

    public MyProjectInstaller()
    {
        PI = new ServiceProcessInstaller();
        SI = new ServiceInstaller();

        // Service is to run under local system account
        PI.Account = ServiceAccount.LocalSystem;

        // Service will have Start Type of Manual
        SI.StartType = ServiceStartMode.Manual;

        // Name of Service
        SI.ServiceName = "ValviMex";
        SI.Description = "Secure DNS Server (Trace enabled)";
        // The installer tool runs both: the service entry and the account it runs under.
        Installers.Add( SI );
        Installers.Add( PI );

    }
}
