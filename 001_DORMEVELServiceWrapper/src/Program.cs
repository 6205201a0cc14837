/*
 * Entry point that hands a Service1 instance to ServiceBase.Run, which hosts it as a Windows
 * service.
 */
using System.ServiceProcess;

namespace DORMEVEL.ServiceWrapper
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new Service1() });
        }
    }
}
