// Stand-in for the CRM host's tracing service: writes each trace line to standard output.
using System;
using Microsoft.Xrm.Sdk;

namespace Stubs
{
    public class ConsoleTracingService : ITracingService
    {
        public void Trace(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }
}
