/*
 * Hands a single ProtectService to the Windows service control manager to run.
 */
using System.ServiceProcess;

namespace WinRansomProtect.Service
{
    internal static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new ProtectService() });
        }
    }
}
