/*
 * Collects a snapshot of the host machine for the statistics subsystem. It covers OS details from
 * Environment and WMI, CPU names, physical memory, installed .NET Framework versions from the
 * registry, two timestamps and free space on each ready drive. GetData is a lazy iterator, so
 * these probes run only when the statistics code enumerates it, in the fixed order of its yield
 * statements. Each helper wraps its result in a DictionaryData record keyed by a Name id. Most
 * helpers swallow exceptions, so a failing probe still yields its record, possibly without a
 * Value. Send creates a fresh event and hands it to the Statistic singleton.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Storage;
using Microsoft.Win32;

namespace Alnotor.MobileSMARTS.ManagerService.Statistic
{
    public class ComputerInfoEvent : IAggregateEvent
    {
        public bool Important {
            get { return false; }
        }

        public string Name {
            get { return "ComputerInfoEvent"; }
        }

        /// <summary>
        /// Seven single ComputerInfo records come first. They are followed by one Drive record per
        /// entry from GetDriveInfo, with the drive key as its Name id and the space text as its
        /// Value.
        /// </summary>
        public IEnumerable<IData> GetData()
        {
            yield return GetOSEnvironment();
            yield return GetProcessorInfo();
            yield return GetComputerInfo();
            yield return GetTotalMemory();
            yield return GetFrameworkInstalledVersions();
            yield return GetLastStartDate();
            yield return GetCreateDate();

            foreach (var item in GetDriveInfo())
            {
                DictionaryData drive = new DictionaryData("Drive", true);
                drive.Id = new IDField("Name", item.Key);
                drive.Add("Value", item.Value);
                yield return drive;
            }
        }

        /// <summary>
        /// Maps each ready drive's name plus a suffix to "available/total" in megabytes with two
        /// decimals. For example, 10737418240 bytes free of 107374182400 gives
        /// "10240.00/102400.00". Drives that are not ready, such as empty optical drives, are
        /// skipped. An exception stops the scan and returns the entries gathered so far.
        /// </summary>
        Dictionary<string, object> GetDriveInfo()
        {
            Dictionary<string, object> res = new Dictionary<string, object>();
            try
            {
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                foreach (DriveInfo d in allDrives)
                {
                    if (d.IsReady == true)
                    {
                        res.Add(d.Name + "(MB Avaliable/Total)", PerformanceInfoEvent.ConvertBytesToMegabytes(d.AvailableFreeSpace).ToString("0.00") + "/" + PerformanceInfoEvent.ConvertBytesToMegabytes(d.TotalSize).ToString("0.00"));
                    }
                }
            }
            catch
            {
            }
            return res;
        }

        /// <summary>
        /// Both timestamp records take DateTime.Now at the moment of enumeration, in round-trip
        /// ("o") format. Only the second constructor argument differs between LastStartDate and
        /// CreateDate.
        /// </summary>
        IData GetLastStartDate()
        {
            DictionaryData data = new DictionaryData("ComputerInfo", true)
                                  {
                                          Id = new IDField("Name", "LastStartDate")
                                  };
            data.Add("Value", DateTime.Now.ToString("o"));
            return data;
        }

        IData GetCreateDate()
        {
            DictionaryData data = new DictionaryData("ComputerInfo", false)
                                  {
                                          Id = new IDField("Name", "CreateDate")
                                  };
            data.Add("Value", DateTime.Now.ToString("o"));
            return data;
        }

        /// <summary>
        /// Divides TotalPhysicalMemory in bytes by 1048576 and rounds, so 8589934592 bytes becomes
        /// "8192 MB". If the WMI query fails, the record is returned without a Value.
        /// </summary>
        IData GetTotalMemory()
        {
            DictionaryData data = new DictionaryData("ComputerInfo", true);
            data.Id = new IDField("Name", "TotalMemory");
            try
            {
                using (var win32Os = new ManagementObjectSearcher("select * from Win32_ComputerSystem"))
                {
                    foreach (ManagementObject item in win32Os.Get())
                    {
                        string result = Convert.ToString(Math.Round(Convert.ToDouble(item.Properties["TotalPhysicalMemory"].Value) / 1048576)) + " MB";
                        data.Add("Value", result);
                    }
                }
            }
            catch
            {
            }
            return data;
        }

        /// <summary>
        /// Builds one text block from the OS caption, architecture and service pack, adding each
        /// line only when WMI returns that property. Value is set even if the text stays empty, but
        /// not when the query throws.
        /// </summary>
        IData GetComputerInfo()
        {
            DictionaryData data = new DictionaryData("ComputerInfo", true);
            data.Id = new IDField("Name", "OS(WMI)");
            try
            {
                using (var win32Os = new ManagementObjectSearcher("select * from Win32_OperatingSystem"))
                {
                    string result = "";
                    foreach (ManagementObject item in win32Os.Get())
                    {
                        if (item["Caption"] != null)
                        {
                            result += "Operating System Name: " + item["Caption"].ToString() + "\n";
                        }
                        if (item["OSArchitecture"] != null)
                        {
                            result += "Operating System Architecture: " + item["OSArchitecture"].ToString() + "\n";
                        }
                        if (item["CSDVersion"] != null)
                        {
                            result += "Operating System Service Pack: " + item["CSDVersion"].ToString() + "\n";
                        }
                    }
                    data.Add("Value", result);
                }
            }
            catch
            {
            }
            return data;
        }

        IData GetProcessorInfo()
        {
            DictionaryData data = new DictionaryData("ComputerInfo", true);
            data.Id = new IDField("Name", "CPU");
            try
            {
                using (var win32Processor = new ManagementObjectSearcher("select * from Win32_Processor"))
                {
                    string result = "";
                    // CPUs are numbered from 1 in the order WMI returns them. Two Win32_Processor
                    // entries give "CPU1: <name>\nCPU2: <name>\n"; any exception leaves the record
                    // without a Value.
                    int i = 1;
                    foreach (ManagementObject item in win32Processor.Get())
                    {
                        result += "CPU" + i++ + ": ";
                        result += item["Name"].ToString();
                        result += "\n";
                    }
                    data.Add("Value", result);
                }
            }
            catch
            {
            }
            return data;
        }

        /// <summary>
        /// Reports the bitness of the running process, not of the OS, because IntPtr is 8 bytes
        /// only in a 64-bit process.
        /// </summary>
        public static bool Is64Bit()
        {
            if (IntPtr.Size == 8)
                return true;
            else
                return false;
        }

        IData GetOSEnvironment()
        {
            DictionaryData data = new DictionaryData("ComputerInfo", true)
                                  {
                                          Id = new IDField("Name", "OS(Environment)")
                                  };


            StringBuilder res = new StringBuilder(string.Empty);
            res.AppendFormat("Operation System:  {0}", Environment.OSVersion);
            res.Append("\n");
            res.AppendFormat("Framework:  {0}", Environment.Version);
            res.Append("\n");
            res.AppendFormat("ProcessorCount {0}", Environment.ProcessorCount);
            res.Append("\n");
            res.AppendFormat("Is64BitProcess {0}", Is64Bit());
            // Value receives the StringBuilder object itself rather than a string. Unlike the WMI
            // helpers, nothing in this method is wrapped in try/catch.
            data.Add("Value", res);

            return data;
        }

        IData GetFrameworkInstalledVersions()
        {
            //based on http://msdn.microsoft.com/en-us/library/hh925568.aspx
            DictionaryData data = new DictionaryData("ComputerInfo", true)
                                  {
                                          Id = new IDField("Name", "Frameworks")
                                  };

            StringBuilder res = new StringBuilder(string.Empty);
            try
            {
                // An empty machine name in OpenRemoteBaseKey opens the local HKLM hive. If the NDP
                // key is absent or any read fails, the catch ends the scan, and the lines appended
                // so far are still stored below.
                using (RegistryKey ndpKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "").OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                {
                    foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                    {
                        // Only version keys whose name starts with "v" are read. A key with a
                        // Version but no Install value is listed as name and version. A key with
                        // Install 1 and an SP value also gets " SP" and the number.
                        if (versionKeyName.StartsWith("v"))
                        {
                            using RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                            string version = (string) versionKey.GetValue("Version", "");
                            string sp = versionKey.GetValue("SP", "").ToString();
                            string install = versionKey.GetValue("Install", "").ToString();
                            if (install == "" && version != "") //no install info, must be later.
                                res.AppendLine(versionKeyName + "  " + version);
                            else if (sp != "" && install == "1")
                                res.AppendLine(versionKeyName + "  " + version + "  SP" + sp);

                            // Keys without their own Version are read through their subkeys. For
                            // example, v4 with a Full subkey holding Version and Install 1 but no
                            // SP yields "v4  Full  <Version>". A subkey without a Version keeps
                            // the parent's SP value in sp.
                            if (version == "")
                            {
                                //no direct info, try subkeys
                                foreach (string subKeyName in versionKey.GetSubKeyNames())
                                {
                                    using RegistryKey subKey = versionKey.OpenSubKey(subKeyName);
                                    version = (string) subKey.GetValue("Version", "");
                                    if (version != "")
                                        sp = subKey.GetValue("SP", "").ToString();
                                    install = subKey.GetValue("Install", "").ToString();
                                    if (install == "") //no install info, must be later.
                                        res.AppendLine(versionKeyName + "  " + version);
                                    else if (sp != "" && install == "1")
                                        res.AppendLine(versionKeyName + "  " + subKeyName + "  " + version + "  SP" + sp);
                                    else if (install == "1")
                                        res.AppendLine(versionKeyName + "  " + subKeyName + "  " + version);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            data.Add("Value", res);

            return data;
        }

        public static void Send()
        {
            // Each call sends a new instance; its data is gathered when the statistics code
            // enumerates GetData.
            global::Alnotor.Infrastructure.Statistics.Statistic.Instance.SendEvent(new ComputerInfoEvent());
        }

        /// <summary>
        /// Returns this instance and disregards the event passed in.
        /// </summary>
        public IAggregateEvent Aggregate(IAggregateEvent data)
        {
            return this;
        }
    }
}
