/*
 * Exposes a SOAP web service that remote clients use to query and control the Mobile SMARTS server
 * through the shared ManagerCore.Instance singleton. Each web method forwards its arguments to
 * that singleton and returns its result. The instance-info queries also pass the base address of
 * the current request. Most methods write a failure to the shared log and rethrow it, so the
 * client receives a SOAP fault; DisposeService only logs. Logging is set up once, in the static
 * constructor, before any web method runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using Alnotor.Common;
using Alnotor.Hosting;
using Alnotor.Infrastructure;
using Alnotor.MobileSMARTS.ManagerService.Statistic;

namespace Alnotor.MobileSMARTS.ManagerService
{
    /// <summary>
    /// Сервис управления сервером SMARTS.
    /// </summary>
    [System.Web.Services.WebService(Namespace = "http://warehouse-vendor.example/EasyWarehouse")]
    public class ManagerService : System.Web.Services.WebService
    {
        /// <summary>
        /// Runs once per application domain, before the first instance is created, so every web
        /// method can log. Log.Initialize has to come first because NLogger is pointed at the
        /// Log.FilePath and Log.SecondFilePath values that it sets.
        /// </summary>
        static ManagerService()
        {
            Log.Initialize(FolderInfo.GetLogFilePath(FolderInfo.LevelType.Common, FolderInfo.LogFunction.Manager, "", null), false, "All", false, null);
            NLogger.SetLogProvider(Log.FilePath, Log.SecondFilePath, null, Settings.IsDebug);
        }

        /// <summary>
        /// Scheme, host and port of the current request, with path and query dropped, so it needs
        /// the HTTP context of a live web method call.
        /// </summary>
        private string BaseAddress {
            get { return Context.Request.Url.GetLeftPart(UriPartial.Authority); }
        }

        [System.Web.Services.WebMethod]
        public string GetVersion()
        {
            // A missing executable is reported as an exception naming the expected path. Otherwise
            // the result is the ProductVersion from the file's version resource.
            string fileName = FolderInfo.GetPlatformServerExe();
            if (!System.IO.File.Exists(fileName))
            {
                throw new Exception(string.Format("Запускаемый файл сервера не найден '{0}'", fileName));
            }
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(fileName);
            return versionInfo.ProductVersion;
        }

        [System.Web.Services.WebMethod]
        public void InitializeService(string targ)
        {
            // Logs before and after ManagerCore initialization. The bare throw after logging keeps
            // the original stack trace and lets the error reach the SOAP client.
            try
            {
                Log.Write("Инициализация сервера Mobile SMARTS.");
                ManagerCore.Instance.Initialize();
                Log.Write("Сервер Mobile SMARTS инициализирован.");
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw;
            }
        }

        [System.Web.Services.WebMethod]
        public void DisposeService()
        {
            // Unlike the other methods, errors here are only logged, so the client sees a
            // successful call even if deinitialization failed. Log.Shutdown runs last, after the
            // final success message has been written.
            try
            {
                Log.Write("Остановка сервера Mobile SMARTS");
                ManagerCore.Instance.Deinitialize();
                Log.Write("Сервер Mobile SMARTS остановлен.");
                Log.Shutdown();
            }
            catch (Exception e)
            {
                Log.Write("Ошибка установки сервера Mobile SMARTS", e);
            }
        }

        [System.Web.Services.WebMethod]
        public string GetServerAppInstanceInfos()
        {
            try
            {
                // Same log-and-rethrow pattern as the other delegating methods; here the request's
                // BaseAddress goes to ManagerCore along with the call.
                return ManagerCore.Instance.GetServerAppInstanceInfos(BaseAddress);
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw;
            }
        }

        [System.Web.Services.WebMethod]
        public string GetServerAppInstanceById(string id)
        {
            try
            {
                return ManagerCore.Instance.GetAppInstanceInfoById(BaseAddress, id);
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw;
            }
        }

        [System.Web.Services.WebMethod]
        public byte[] GetServerAppDescriptionFileById(string id)
        {
            try
            {
                return ManagerCore.Instance.GetAppDescriptionFileById(id);
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw;
            }
        }

        /// <summary>
        /// Has no body; a completed call only shows the client that the service answers.
        /// </summary>
        [System.Web.Services.WebMethod]
        public void Ping()
        {
        }

        /// <summary>
        /// The start, stop and status methods pass the id unchanged to ManagerCore. Which instance
        /// it selects, and what happens on an unknown id, depend on that call alone.
        /// </summary>
        [System.Web.Services.WebMethod]
        public void StartDataServer(string id)
        {
            try
            {
                ManagerCore.Instance.StartDataServer(id);
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw;
            }
        }

        [System.Web.Services.WebMethod]
        public void StopDataServer(string id)
        {
            try
            {
                ManagerCore.Instance.StopDataServer(id);
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw;
            }
        }

        [System.Web.Services.WebMethod]
        public void StartPrintServer(string id)
        {
            try
            {
                ManagerCore.Instance.StartPrintServer(id);
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw;
            }
        }

        [System.Web.Services.WebMethod]
        public void StopPrintServer(string id)
        {
            try
            {
                ManagerCore.Instance.StopPrintServer(id);
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw;
            }
        }

        [System.Web.Services.WebMethod]
        public string GetDataServerStatus(string id)
        {
            try
            {
                return ManagerCore.Instance.GetDataServerStatus(id);
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw;
            }
        }

        [System.Web.Services.WebMethod]
        public string GetPrintServerStatus(string id)
        {
            try
            {
                return ManagerCore.Instance.GetPrintServerStatus(id);
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw;
            }
        }
    }
}
