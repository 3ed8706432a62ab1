/*
 * Returns an assembly's file version, falling back from the AssemblyFileVersion attribute to the
 * version resource of the file at the assembly's location.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace Alnotor.Common
{
    public static class AssemblyFileInfo
    {
        /// <summary>
        /// Версия файла сборки; shortVersion: только "старшая.младшая".
        /// </summary>
        public static string GetFileVersion(Assembly assembly, bool shortVersion)
        {
            var version = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            if (string.IsNullOrEmpty(version))
                version = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
            if (shortVersion && Version.TryParse(version, out var parsed))
                return parsed.ToString(2);
            return version;
        }
    }
}
