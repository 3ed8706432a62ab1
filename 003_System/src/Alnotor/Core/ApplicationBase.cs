/*
 * Serves as the singleton base for an application. On construction it opens a log file and sends
 * domain-wide unhandled exceptions to that log. It builds a tree of data folders under the
 * machine-wide common application data folder plus a company-name subfolder. Each folder property
 * works out its path and creates the directory when read, so callers always get a folder that
 * exists. The support helpers pass an address or URI to Process.Start and ignore any failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using Alnotor.Core.Rfid.Helpers;

namespace Alnotor.Core
{
    /// <summary>
    /// Базовый класс для приложений
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class ApplicationBase<T> : SingletonBase<T>, IApplicationBase
        where T : ApplicationBase<T>
    {
        #region ApplicationBase
        /// <summary>
        /// The log path comes from LogFile, which reads the abstract AppName and LogsFolder. So the
        /// company and Logs folders are created here, before the body of any derived constructor
        /// runs.
        /// </summary>
        public ApplicationBase()
        {
            _log = new Log(LogFile);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// ExceptionObject is typed object, so a thrown value that is not an Exception is logged
        /// with the header only.
        /// </summary>
        protected virtual void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var header = string.Format("Необработанное исключение ДОМЕНА в приложении {0}", AppName);
            if (e.ExceptionObject is Exception ex)
                _log.Write(header, ex);
            else
                _log.Write(header);
        }
        #endregion

        #region Fields

        readonly string _EMAIL_SUPPORT = "support@vendor.example";
        readonly string _PHONE_SUPPORT = "+7 (000) 000-00-00";
        readonly string _SERVICE_DESK_URI = "https://vendor.example/sd";
        public abstract string AppName { get; }

        public abstract string Version { get; }

        public virtual string CompanyName => "Alnotor";

        public virtual string Email_Support => _EMAIL_SUPPORT;

        public virtual string Phone_Support => _PHONE_SUPPORT;

        public virtual string ServiceDeskUri => _SERVICE_DESK_URI;

        /// <summary>
        /// Passes a mailto URI to Process.Start and swallows any exception, so the caller gets no
        /// sign of failure.
        /// </summary>
        public static void MailTo(string to)
        {
            try
            {
                Process.Start($"mailto:{to}");
            }
            catch
            {
            }
        }

        public void MailToSupport() => MailTo(Email_Support);

        public static void UriReferenceTo(string uri)
        {
            try
            {
                Process.Start(uri);
            }
            catch
            {
            }
        }

        public void UriReferenceToSupport() => UriReferenceTo(ServiceDeskUri);

        /// <summary>
        /// This is not cached: each read rebuilds the path from the virtual CompanyName and checks
        /// the disk again.
        /// </summary>
        public string CompanyDataFolder
        {
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyName);
                CreateDirectoryIfNotExist(folder);
                return folder;
            }
        }

        public virtual string LogsFolder
        {
            get
            {
                var folder = Path.Combine(CompanyDataFolder, "Logs");
                CreateDirectoryIfNotExist(folder);
                return folder;
            }
        }
        /// <summary>
        /// Example: with AppName "Scanner" the result is &lt;common
        /// data&gt;\&lt;CompanyName&gt;\Logs\Log_Scanner.log. Reading it creates the Logs folder
        /// but not the file.
        /// </summary>
        public string LogFile
        {
            get
            {
                var name = $"Log_{AppName}.log";

                return Path.Combine(LogsFolder, name);
            }
        }

        public string LabelsFolder
        {
            get
            {
                // Directory.CreateDirectory also makes the intermediate LabelsPrinting folder, but
                // access is granted only on the innermost folder.
                var folder = Path.Combine(CompanyDataFolder, @"LabelsPrinting\DocumentXamlTemplates");
                CreateDirectoryIfNotExist(folder);
                return folder;
            }
        }

        public string LabelsModFolder
        {
            get
            {
                var folder = Path.Combine(CompanyDataFolder, @"LabelsPrinting\ModifiedDocumentXamlTemplates");
                CreateDirectoryIfNotExist(folder);
                return folder;
            }
        }

        public string AppDataFolder
        {
            get
            {
                var folder = Path.Combine(CompanyDataFolder, AppName);
                CreateDirectoryIfNotExist(folder);
                return folder;
            }
        }

        private ILog _log;
        public ILog Log => _log;

        /// <summary>
        /// Access is granted only to a folder this call has just created. A failure in
        /// IOHelper.GrantAccess is ignored, while a failure to create the folder reaches the
        /// caller.
        /// </summary>
        protected void CreateDirectoryIfNotExist(string path)
        {
            if (Directory.Exists(path) == false)
            {
                Directory.CreateDirectory(path);

                try
                {
                    IOHelper.GrantAccess(path);
                }
                catch
                {
                }
            }
        }
        #endregion
    }
}
