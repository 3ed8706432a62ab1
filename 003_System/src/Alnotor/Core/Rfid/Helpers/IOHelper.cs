/*
 * On Windows NT platforms, adds a rule allowing full control for the Everyone group to a path that
 * exists as a directory or a file. Other platforms, and paths that exist as neither, are left
 * unchanged.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Alnotor.Core.Rfid.Helpers
{
    public static class IOHelper
    {
        /// <summary>
        /// Даёт всем пользователям полный доступ к папке или файлу. Там, где ОС не знает ACL, ничего не делает.
        /// </summary>
        public static void GrantAccess(string path)
        {
            // Any platform other than Win32NT returns here before any access-control API is
            // called.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            if (Directory.Exists(path))
            {
                var security = Directory.GetAccessControl(path);
                // The inheritance flags make the rule also apply to subfolders and files beneath
                // the directory.
                security.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(path, security);
            }
            else if (File.Exists(path))
            {
                var security = File.GetAccessControl(path);
                // Files take no inheritance flags, so this overload is used.
                security.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(path, security);
            }
        }
    }
}
