/*
 * Reports process uptime to the statistics subsystem on every call. On every seventh enumeration
 * it also reports a set of process and memory counters. StartTime is a public static that is not
 * assigned in this class, so uptime is measured from whatever value other code has stored there.
 * The static startCount throttles the counters and is shared across all instances. Send creates a
 * new event for the Statistic singleton.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Storage;
using Microsoft.VisualBasic.Devices;

namespace Alnotor.MobileSMARTS.ManagerService.Statistic
{
    public class PerformanceInfoEvent : IAggregateEvent
    {
        public static DateTime StartTime;
        static int startCount;

        public bool Important {
            get { return false; }
        }

        public string Name {
            get { return "Performance"; }
        }

        public IAggregateEvent Aggregate(IAggregateEvent data)
        {
            return this;
        }

        IEnumerable<IData> IEvent.GetData()
        {
            yield return GetWorkingTime();

            // The post-increment matters here: enumerations that see startCount 0 through 5 yield
            // only the uptime. The seventh sees 6 > 5, yields each counter as an averaging
            // aggregate with the value passed as both arguments, then resets the count to 0. The
            // reset runs only if the enumeration reaches the end.
            if (startCount++ > 5)
            {
                foreach (var item in Performance())
                {
                    yield return DictionaryAggregateData.CreateDoubleAVGCounter(Name, item.Key, item.Value, item.Value);
                }
                startCount = 0;
            }
        }

        IData GetWorkingTime()
        {
            DictionaryData data = new DictionaryData("ComputerInfo", true)
                                  {
                                          Id = new IDField("Name", "WorkingTime")
                                  };
            data.Add("Value", (DateTime.Now - StartTime).ToString());
            return data;
        }

        Dictionary<string, double> Performance()
        {
            Dictionary<string, double> res = new Dictionary<string, double>();
            // Any failure returns the counters collected before it, so the set can be partial or
            // empty.
            try
            {
                Process p = Process.GetCurrentProcess();
                res.Add("Process Working memory(MB)", ConvertBytesToMegabytes(p.WorkingSet64));
                res.Add("VirtualMemorySize(MB)", ConvertBytesToMegabytes(p.VirtualMemorySize64));
                res.Add("TotalProcessorTime", p.TotalProcessorTime.TotalMilliseconds);
                res.Add("UserProcessorTime", p.UserProcessorTime.TotalMilliseconds);
                res.Add("PrivateMemorySize64(MB)", ConvertBytesToMegabytes(p.PrivateMemorySize64));
                res.Add("HandleCount", Convert.ToDouble(p.HandleCount));
                ComputerInfo ci = new ComputerInfo();
                res.Add("AvailablePhysicalMemory", ConvertBytesToMegabytes(Convert.ToInt64(ci.AvailablePhysicalMemory)));
            }
            catch (Exception)
            {
            }
            return res;
        }

        public static double ConvertBytesToMegabytes(long bytes)
        {
            // Uses float division and then rounds to two places, so 1572864 bytes gives 1.5.
            return Math.Round(bytes/1024f/1024f, 2);
        }

        public static void Send()
        {
            global::Alnotor.Infrastructure.Statistics.Statistic.Instance.SendEvent(new PerformanceInfoEvent());
        }
    }
}
