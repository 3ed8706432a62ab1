// Stand-in for Microsoft.VisualBasic.Devices.ComputerInfo: Mono ships no Microsoft.VisualBasic.dll.
// Only the member that the server calls, read from /proc/meminfo.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        /// <summary>
        /// Свободная физическая память, байт.
        /// </summary>
        public ulong AvailablePhysicalMemory
        {
            get
            {
                var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemAvailable:"));
                return ulong.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            }
        }
    }
}
