/*
 * Command-line tool that applies one operation, "start" or "stop", to each name in a
 * comma-separated service list, skipping names not installed and pausing after each service.
 */
using System;

namespace GARDETOR.Setup.ServiceControler
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args != null && args.Length >= 2)
            {
                string operation = args[0];
                // Empty entries are dropped, so "a,,b" gives two names; spaces around names are
                // not trimmed.
                string[] services = args[1].Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string service in services)
                {
                    if (ServiceHandler.DoesServiceExist(service))
                    {
                        ServiceHandler sh = new ServiceHandler(service);
                        // Any other operation does nothing, and the results of Start and Stop are
                        // ignored.
                        switch (operation)
                        {
                            case "stop":
                                sh.Stop();
                                System.Threading.Thread.Sleep(5000);
                                break;
                            case "start":
                                sh.Start();
                                System.Threading.Thread.Sleep(120000);
                                break;
                        }
                    }
                }
            }
        }
    }
}
