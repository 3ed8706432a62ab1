/*
 * Runs and supervises the data server and the print server of one application instance. A server
 * object is built from the instance settings the first time it is started, then started and
 * initialized over SOAP on the local host with the serialized instance; the data server is also
 * sent SOAP dispose calls before it stops. The started flag, changing flag and last exception of
 * each server are shared by the start and stop paths, the restart callbacks and the status
 * queries, and each server's status lock guards the changing flag and exception.
 * UpdateByNewInstance compares the old and new settings, stops and drops each server whose
 * parameters changed, swaps in the new settings and starts those servers again. StartServers
 * registers a certificate callback that Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using Cassini;
using Alnotor.Hosting;
using Alnotor.Infrastructure;
using Alnotor.Infrastructure.Statistics;
using System.Security.Cryptography.X509Certificates;
using Alnotor.Common;

namespace Alnotor.MobileSMARTS.ManagerService
{
    /// <summary>
    /// Управление одним узлом серверов базы данных для мобильных устройств.
    /// </summary>
    public class AppInstanceServerNode: IDisposable
    {
        /// <summary>
        /// Current instance and its settings, replaced together only in UpdateByNewInstance; every
        /// change check, status query and server creation reads them.
        /// </summary>
        private AppInstance _appInst;
        private AppInstanceSettings _appSettings;

        private static object _lockDefaultServerPath = new object();

        /// <summary>
        /// Null until the first start creates them, and set back to null when changed parameters
        /// require a rebuild with the new settings.
        /// </summary>
        private Server _dataServer;
        private Server _printServer;
        private object _lockStartStopData = new object(); //чтобы не началась одна операция пока делается другая
        /// <summary>
        /// The status locks guard the changing flag and last exception that GetDataServerStatus and
        /// GetPrintServerStatus read; the start and stop paths hold them only briefly while setting
        /// those fields.
        /// </summary>
        private object _lockDataStatusObject = new object();
        private object _lockPrintStatusObject = new object();
        /// <summary>
        /// Set only after the server has started and its services are initialized; the stop methods
        /// and the restart handlers clear it again.
        /// </summary>
        private bool _dataServerStarted;
        private bool _dataServerStatusChanging; // идет запуск остановка службы данных
        private Exception _dataServerStatusException;// исключение связанное с последней попыткой
        private bool _printServerStarted;
        private bool _printServerStatusChanging;
        private Exception _printServerStatusException;
        private static string _defaultServerPath;
        /// <summary>
        /// 60 * 1000 * 60 ms is 3,600,000 ms, which is one hour. It is the timeout for the
        /// initialize and dispose SOAP calls, while connection probes use 5000 ms.
        /// </summary>
        private const int _waitServiceRespondTimeout = 60 * 1000 * 60;

        /// <summary>
        /// Создает экземпляр класса
        /// </summary>
        public static AppInstanceServerNode CreateNode(AppInstance appInst)
        {
            return new AppInstanceServerNode(appInst);
        }

        /// <summary>
        /// Settings are read once here and stay cached in _appSettings until UpdateByNewInstance
        /// replaces them.
        /// </summary>
        private AppInstanceServerNode(AppInstance appInst)
        {
            _appInst = appInst;
            _appSettings = _appInst.GetSettings();
        }

        ~AppInstanceServerNode()
        {
            // If the node is collected without being disposed, the finalizer still stops both
            // servers and detaches the certificate callback.
            Dispose();
        }

        /// <summary>
        /// Получить состояние сервера данных.
        /// </summary>
        public virtual WebServerStatus GetDataServerStatus()
        {
            // Checks run in this order: Disabled when the settings lack a server section or the
            // data service is off, InProgress while a start or stop runs, Started when the flag is
            // set and a live probe succeeds, Error when an exception is stored, and otherwise
            // Stopped. For example, a started server whose probe times out stores that exception
            // through CheckDataServerConnection and reports Error with its message.
            var ret = new WebServerStatus();

            if (!InstanceSettings.HasServerSettings
                || !InstanceSettings.ServerSettings.DataService.Enabled)
            {
                ret.Code = WebServerStatus.StatusCode.Disabled;
                return ret;
            }

            lock (_lockDataStatusObject)
            {
                if (_dataServerStatusChanging)
                {
                    ret.Code = WebServerStatus.StatusCode.InProgress;
                    return ret;
                }

                // запущен, работает
                if (_dataServerStarted && CheckDataServerConnection())
                {
                    ret.Code = WebServerStatus.StatusCode.Started;
                    return ret;
                }

                // cлучилась ошибка
                if (_dataServerStatusException != null)
                {
                    ret.Code = WebServerStatus.StatusCode.Error;
                    ret.ErrDescription = _dataServerStatusException.Message;
                    return ret;
                }

                // Reached when the flag is off, or when it is set but the probe returned false
                // without throwing, and no exception is stored.
                ret.Code = WebServerStatus.StatusCode.Stopped;
            }
            return ret;
        }

        /// <summary>
        /// Same order of checks as GetDataServerStatus, applied to the print server's flags,
        /// exception and probe.
        /// </summary>
        public virtual WebServerStatus GetPrintServerStatus()
        {
            var ret = new WebServerStatus();

            if (!InstanceSettings.HasServerSettings 
                || !InstanceSettings.ServerSettings.PrintService.Enabled)
            {
                ret.Code = WebServerStatus.StatusCode.Disabled;
                return ret;
            }

            lock (_lockPrintStatusObject)
            {
                if (_printServerStatusChanging)
                {
                    ret.Code = WebServerStatus.StatusCode.InProgress;
                    return ret;
                }

                // запущен, работает
                if (_printServerStarted && CheckPrintServerConnection())
                {
                    ret.Code = WebServerStatus.StatusCode.Started;
                    return ret;
                }

                // cлучилась ошибка
                if (_printServerStatusException != null)
                {
                    ret.Code = WebServerStatus.StatusCode.Error;
                    ret.ErrDescription = _printServerStatusException.Message;
                    return ret;
                }

                ret.Code = WebServerStatus.StatusCode.Stopped;
            }
            return ret;
        }
       
        /// <summary>
        /// Достаточно ли у узла настроек, чтобы запустить на нём сервер.
        /// </summary>
        public bool HasServer
        {
            get
            {
                // True in local server mode. Otherwise it is true only when settings with a server
                // section have the print service enabled. Missing settings or a missing server
                // section give false.
                if (InstanceSettings == null)
                    return false;
                if (InstanceSettings.ServerSettings == null)
                    return false;
                if (InstanceSettings.LocalServerMode) // для локального всегда один
                    return true;
                // для сетевого нужно, чтобы был хотя бы 1
                if (InstanceSettings.HasServerSettings && InstanceSettings.ServerSettings
                        .PrintService.Enabled)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Остановить все сервера
        /// </summary>
        public void Dispose()
        {
            // Each stop method returns at once when its server is not running, so Dispose may run
            // more than once. This includes the finalizer running after an explicit call.
            StopDataServer();
            StopPrintServer();

            // A new delegate for the same method on the same instance compares equal to the one
            // added in StartServers, so this removes that registration; removing a delegate that
            // was never added has no effect.
            ServicePointManager.ServerCertificateValidationCallback -=
                new RemoteCertificateValidationCallback(CertValidation);
        }

        /// <summary>
        /// Reports a change when the instance name or any of the four proxy settings differ between
        /// the current settings and the given ones. Both per-server checks use it.
        /// </summary>
        private bool CommonCheckServerParametersUpdated(AppInstance inst, AppInstanceSettings settings)
        {
            if (inst.Name != Instance.Name)
                return true;

            if ((InstanceSettings.ProxyServer != settings.ProxyServer)
                || (InstanceSettings.ProxyPassword != settings.ProxyPassword)
                || (InstanceSettings.ProxyPort != settings.ProxyPort)
                || (InstanceSettings.ProxyUser != settings.ProxyUser))
                return true;

            return false;
        }

        /// <summary>
        /// Any common change or a mode change counts. If one side has no server section, it counts
        /// only when the other side has the data service enabled; otherwise the two data service
        /// settings are compared. For example, old settings without a server section and new ones
        /// with the data service disabled give false.
        /// </summary>
        private bool DataServerParametersUpdated(AppInstance inst, AppInstanceSettings settings)
        {
            if (CommonCheckServerParametersUpdated(inst, settings))
                return true;

            if (InstanceSettings.Mode != settings.Mode)
                return true;

            if (InstanceSettings.ServerSettings == null)
            {
                if (settings.ServerSettings == null)
                    return false;
                if (settings.ServerSettings.DataService.Enabled)
                    return true;
                return false;
            }

            if (settings.ServerSettings == null)
            {
                if (InstanceSettings.ServerSettings.DataService.Enabled)
                    return true;
                return false;
            }
            
            // Both sides have a server section here, so only the data service settings decide; a
            // change in the print service settings does not restart the data server.
            return !InstanceSettings.ServerSettings.DataService.IsEqualTo(settings.ServerSettings.DataService);
        }

        /// <summary>
        /// Same decision as DataServerParametersUpdated, made on the print service settings instead
        /// of the data service settings.
        /// </summary>
        private bool PrintServerParametersUpdated(AppInstance inst, AppInstanceSettings settings)
        {
            if (CommonCheckServerParametersUpdated(inst, settings))
                return true;

            if (InstanceSettings.Mode != settings.Mode)
                return true;

            if (InstanceSettings.ServerSettings == null)
            {
                if (settings.ServerSettings == null)
                    return false;
                if (settings.ServerSettings.PrintService.Enabled)
                    return true;
                return false;
            }

            if (settings.ServerSettings == null)
            {
                if (InstanceSettings.ServerSettings.PrintService.Enabled)
                    return true;
                return false;
            }

            return !InstanceSettings.ServerSettings.PrintService.IsEqualTo(settings.ServerSettings.PrintService);
        }

        /// <summary>
        /// Обновить параметры узла серверов
        /// </summary>
        public void UpdateByNewInstance(AppInstance newInst)
        {
            try
            {
                // Both change checks must run before the swap below, because they compare against
                // InstanceSettings, which still holds the old settings at this point.
                var newSet = newInst.GetSettings();

                bool doNeedDataServerRestart = DataServerParametersUpdated(newInst, newSet);
                bool doNeedPrintServerRestart = PrintServerParametersUpdated(newInst, newSet);

                // A changed server is started again when it was running, and also when it was not,
                // unless the old settings are in single server mode with that service enabled. For
                // example, in single server mode with the data service enabled but stopped,
                // wasDataServerStarted ends up false and the server stays down. In any other mode
                // it is started again whenever its parameters changed.
                bool wasDataServerStarted = true;
                bool wasPrintServerStarted = true;
                if ((_appSettings.ServerSettings != null)
                    && (_appSettings.Mode == AppInstanceMode.SingleServer))
                {
                    if (_appSettings.ServerSettings.DataService != null)
                    {
                        wasDataServerStarted = !_appSettings.ServerSettings.DataService.Enabled;
                    }
                    if (_appSettings.ServerSettings.PrintService != null)
                    {
                        wasPrintServerStarted = !_appSettings.ServerSettings.PrintService.Enabled;
                    }
                }
               
                wasDataServerStarted = wasDataServerStarted || IsDataServerStarted;
                wasPrintServerStarted = wasPrintServerStarted || IsPrintServerStarted;

                
                
                // если связанные с серверами параметры обновились, то сервера перезапускаем
                
                // данные
                if (doNeedDataServerRestart)
                {
                    // если нужно то останавливаем
                    StopDataServer();
                    // Dropping the object makes StartDataServer build a new server from the new
                    // settings instead of reusing the old port and paths.
                    _dataServer = null;
                }

                // печать
                if (doNeedPrintServerRestart)
                {
                    StopPrintServer();
                    _printServer = null;
                }

                // The servers were stopped while the old instance and settings were still current,
                // so the stop calls and their log lines used the old values.
                _appInst = newInst; // сохраняем новые параметры и обновленные экземпляры сервера
                _appSettings = newSet;

                // Each start has its own catch, so a failing data server does not keep the print
                // server from starting. Errors are logged and are never passed to the caller.
                try
                {
                    if (doNeedDataServerRestart && wasDataServerStarted) // если затронуты параметры, то сервер перезапустим
                        StartDataServer();

                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Ошибка запуска сервера данных базы данных '{0}'", Instance.Name), ex);
                }

                try
                {
                    if (doNeedPrintServerRestart && wasPrintServerStarted)
                        StartPrintServer();
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Ошибка запуска сервера печати базы данных '{0}'", Instance.Name), ex);
                }
               
      
            }
            catch (Exception ex)
            {
                // Any failure here is only logged and the caller gets no exception. This includes
                // reading the new settings, which happens before anything is changed.
                Log.Write(string.Format("Ошибка обновления параметров базы данных '{0}'", Instance.Name), ex);
            }
        }

        /// <summary>
        /// Экземпляр приложения.
        /// </summary>
        public AppInstance Instance { get { return _appInst; } }

        /// <summary>
        /// Настройки
        /// </summary>
        public AppInstanceSettings InstanceSettings { get { return _appSettings; } }

        /// <summary>
        /// Запущен ли сервер данных.
        /// </summary>
        public bool IsDataServerStarted
        {
            get
            {
                // A set started flag without a server object counts as not started.
                if (_dataServer == null)
                    return false;
                return _dataServerStarted;
            }
        }

        /// <summary>
        /// Запущен ли сервер печати.
        /// </summary>
        public bool IsPrintServerStarted
        {
            get
            {
                if (_printServer == null)
                    return false;
                return _printServerStarted;
            }
        }
        
       
        /// <summary>
        /// Запустить оба сервера.
        /// </summary>
        public void StartServers()
        {
            // The callback lets the SOAP clients reach the local servers over HTTPS despite
            // certificate policy errors. Dispose removes it.
            ServicePointManager.ServerCertificateValidationCallback +=
                new RemoteCertificateValidationCallback(CertValidation);

            StartDataServer();
            StartPrintServer();
        }

        /// <summary>
        /// Goes two directory levels above the folder of the assembly that holds
        /// WebConfigInitializer. For example, /opt/app/lib/x/a.dll gives the folder /opt/app/lib/x,
        /// then /opt/app/lib, then /opt/app. A missing parent or any exception yields an empty
        /// string, and Path.Combine then gives just the bare subfolder name.
        /// </summary>
        private string GetRelativeServerDir()
        {
            try
            {
                var curDir = new FileInfo(new Uri(typeof(WebConfigInitializer).Assembly.CodeBase).LocalPath).Directory;
                if (curDir == null)
                    return "";
                curDir = curDir.Parent;
                if (curDir == null)
                    return "";
                curDir = curDir.Parent;
                if (curDir == null)
                    return "";
                return curDir.FullName;
            }
            catch
            {
                return "";
            }
        }
        
        /// <summary>
        /// Runs when the server raises OnServerRestart and sends the current serialized instance to
        /// the data service again. If that fails, the server is stopped and its flag is cleared.
        /// GetDataServerStatus then reports Stopped unless an exception is already stored, because
        /// none is stored here.
        /// </summary>
        private void OnDataServerRestart(Server server)
        {
            try
            {
                Log.Write(string.Format("Перезапуск сервера данных '{0}'", _appInst.Name));

                string serial = _appInst.Serialize();
                // The client uses the server's own protocol and port on the local host, so it
                // follows whatever the server was created with.
                var client = new DataServiceWebClient(_dataServer.Protocol, "localhost", _dataServer.Port);
                client.Timeout = _waitServiceRespondTimeout;
                client.InitializeService(serial);

                Log.Write(string.Format("Сервера данных '{0}' перезапущен", _appInst.Name));
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Ошибка перезапуска сервера данных '{0}'. Сервер будет остановлен.", _appInst.Name), ex);
                _dataServer.Stop(); // признак неудачного рестарта
                _dataServerStarted = false;
            }
        }

        /// <summary>
        /// Print service counterpart of OnDataServerRestart. It reinitializes the printing service,
        /// and on failure stops the server and clears its started flag.
        /// </summary>
        private void OnPrintServerRestart(Server server)
        {
            try
            {
                Log.Write(string.Format("Перезапуск сервера печати '{0}'", _appInst.Name));
                string serial = _appInst.Serialize();

                var client = new PrintingServiceWebClient(_printServer.Protocol, "localhost", _printServer.Port);
                client.Timeout = _waitServiceRespondTimeout;
                client.InitializeService(serial);

                Log.Write(string.Format("Сервер печати '{0}' перезапущен", _appInst.Name));
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Ошибка перезапуска сервера печати '{0}'. Сервер будет остановлен.", _appInst.Name), ex);
                _printServer.Stop(); // признак неудачного рестатра
                _printServerStarted = false;
            }
        }

        /// <summary>
        /// Probes the data service with a 5 second timeout. A failure whose message contains HTTP
        /// 401 still counts as reachable, since the server answered. Any other exception is stored
        /// as the status error and gives false. A missing server gives false without storing
        /// anything.
        /// </summary>
        private bool CheckDataServerConnection()
        {
            try
            {
                if (_dataServer == null)
                    return false;

                var client = new DataServiceWebClient(_dataServer.Protocol, "localhost", _dataServer.Port);
                client.Timeout = 5000;
                return client.CheckConnection("");
            }
            catch (Exception ex)
            {
                if ((ex != null) && (ex.Message != null) && ex.Message.Contains("HTTP 401"))
                    return true;
                _dataServerStatusException = ex;
                return false;
            }
        }

        /// <summary>
        /// Print service counterpart of CheckDataServerConnection, with the same 401 rule and the
        /// same 5 second timeout.
        /// </summary>
        private bool CheckPrintServerConnection()
        {
            try
            {
                if (_printServer == null)
                    return false;

                var client = new PrintingServiceWebClient(_printServer.Protocol, "localhost", _printServer.Port);
                client.Timeout = 5000;
                return client.CheckConnection("");
            }
            catch (Exception ex)
            {
                if ((ex != null) && (ex.Message != null) && ex.Message.Contains("HTTP 401"))
                    return true;
                _printServerStatusException = ex;
                return false;
            }
        }

        /// <summary>
        /// Запустить сервер данных.
        /// </summary>
        public void StartDataServer()
        {
            // Steps run in this order: the server object is created, Web.config is set up,
            // firewall rules are synced, the server starts, and then the data and update services
            // are initialized with the serialized instance. The started flag is set last, so a
            // failure anywhere leaves it false. The start/stop lock keeps StopDataServer out for
            // the whole run.
            lock (_lockStartStopData)
            {
              
                try
                {
                    lock (_lockDataStatusObject)
                    {
                        // Clearing the previous exception means that a status query during or
                        // after a successful start no longer reports the old failure.
                        _dataServerStatusChanging = true;
                        _dataServerStatusException = null;
                    }
                   
                    if (_dataServer == null)
                    {
                        // создание сервера
                        _dataServer = CreateDataServer(_appInst, _appSettings);
                        // The restart handler is attached only when the object is created, so a
                        // reused server is never subscribed twice.
                        if (_dataServer != null)
                            _dataServer.OnServerRestart += OnDataServerRestart;
                        _dataServerStarted = false;
                    }

                    // тип сервера не позволяет запустить сервер
                    if (_dataServer == null)
                        return;

                    // сервер уже запущен
                    if (_dataServerStarted)
                        return;
                    // Reached only when a server object exists and is not running. The earlier
                    // returns still pass through finally, which clears the changing flag without
                    // storing an exception.
                    Log.Write(string.Format("Запуск сервера данных базы данных '{0}'", Instance.Name));

                    // Конфигурация web.config

                    string reqPath = Path.Combine(GetRelativeServerDir(), "DataService");
                    string winPath = FolderInfo.GetPlatformDataServiceDir();

                    // Hands WebConfigInitializer the instance's data service folder and two
                    // candidate folders: the DataService folder two levels above the assembly and
                    // the platform data service folder.
                    WebConfigInitializer.Initialize(_appInst.Folders.DataServicePath, new[] { reqPath, winPath }, "Web.config");

                    // сериализация параметров
                    string serial = _appInst.Serialize();

                    // Cоздание, проверка, добавление, редактирование правил файрвола.
                    try
                    {
                        // Firewall errors are logged and do not stop the server from starting.
                        SettingsToFirewallRuleHelper.SyncRules(_appInst, _appSettings);
                    }
                    catch (Exception firewallEx)
                    {
                        Log.Write("Ошибка создания, редактирования правил брандмауэр для серверов данных, печати.", firewallEx);
                    }
                    
                    // запуск сервера, проверка
                    _dataServer.Start();

                    // If either service cannot be initialized, the server is stopped before the
                    // exception is rethrown, so it is not left running with uninitialized
                    // services.
                    try
                    {
                        var client = new DataServiceWebClient(_dataServer.Protocol, "localhost", _dataServer.Port);
                        client.Timeout = _waitServiceRespondTimeout;
                        client.InitializeService(serial);

                        var clientUpd = new UpdateServiceWebClient(_dataServer.Protocol, "localhost", _dataServer.Port);
                        clientUpd.Timeout = _waitServiceRespondTimeout;
                        clientUpd.InitializeService(serial);
                    }
                    catch (Exception)
                    {
                        _dataServer.Stop();
                        throw;
                    }
                    

                    // Set only after both services accepted the serialized instance.
                    _dataServerStarted = true;

                    string serverStartedMessage = String.Format("Сервер данных базы данных '{0}' запущен", Instance.Name);
                    Log.Write(serverStartedMessage);

                    // вывод Console.WriteLine есть только для отладки приложения
                    try
                    {
                        Console.WriteLine(serverStartedMessage);
                    }
                    catch
                    {
                        // приложение запущено как демон, консоли нет.
                    }
                }
                catch (Exception ex)
                {
                    lock (_lockDataStatusObject)
                    {
                        // The exception is stored under the status lock for GetDataServerStatus
                        // and then rethrown; the finally block clears the changing flag again.
                        _dataServerStatusException = ex;
                        _dataServerStatusChanging = false;
                        throw;
                    }
                }
                finally
                {
                    lock (_lockDataStatusObject)
                    {
                        _dataServerStatusChanging = false;
                    }
                }
            }
        }

        /// <summary>
        /// Accepts any certificate without policy errors. Otherwise it accepts one only for an
        /// HttpWebRequest whose host is one of the three loopback names listed below. Any other
        /// sender or host is rejected.
        /// </summary>
        private bool CertValidation(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Если при SSL соединении не возникло ошибок, то проверка пройдена.
            if (sslPolicyErrors == default(SslPolicyErrors)) { return true; }

            // Если для соединения используется HttpWebRequest, то проверяем что соединение
            // с localhost или 127.0.0.1 или ::1 и возвращаем True для проверки же.
            var httpRequest = sender as HttpWebRequest;
            if (httpRequest != null)
            {
                string server = httpRequest.RequestUri.Host;
                if (!String.IsNullOrEmpty(server) &&
                    (server == "localhost" || server == "127.0.0.1" || server == "[::1]"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Остановить сервер данных
        /// </summary>
        public void StopDataServer()
        {
            // Returns at once when the server never started or does not exist. Otherwise the
            // update service is disposed first and then the data service, each over SOAP with
            // failures only logged. The server is then stopped even if those calls failed.
            lock (_lockStartStopData)
            {
                if (!_dataServerStarted)
                    return;

                if (_dataServer == null)
                    return;

                lock (_lockDataStatusObject)
                {
                    // Marked as changing, so GetDataServerStatus answers InProgress while the
                    // dispose calls run, each of which can wait up to the one hour timeout.
                    _dataServerStatusChanging = true;
                }
                try
                {
                    Log.Write(string.Format("Остановка сервера обновлений базы данных '{0}'", Instance.Name));
                    try
                    {
                        var updateClient = new UpdateServiceWebClient(_dataServer.Protocol, "localhost", _dataServer.Port);
                        updateClient.Timeout = _waitServiceRespondTimeout;
                        updateClient.DisposeService();
                    }
                    catch (Exception ex)
                    {
                        Log.Write(string.Format("Ошибка остановки сервера обновлений базы данных '{0}'", Instance.Name), ex);
                    }

                    Log.Write(string.Format("Остановка сервера данных базы данных '{0}'", Instance.Name));
                    try
                    {
                        var client = new DataServiceWebClient(_dataServer.Protocol, "localhost", _dataServer.Port);
                        client.Timeout = _waitServiceRespondTimeout;
                        client.DisposeService();
                    }
                    catch (Exception ex)
                    {
                        Log.Write(string.Format("Ошибка остановки сервера данных базы данных '{0}'", Instance.Name), ex);
                    }

                    _dataServer.Stop();
                    _dataServerStarted = false;

                    Log.Write(string.Format("Сервер данных базы данных '{0}' остановлен", Instance.Name));
                }
                finally
                {
                    lock (_lockDataStatusObject) { _dataServerStatusChanging = false; }
                }
            }
        }

        /// <summary>
        /// Запустить сервер печати.
        /// </summary>
        public void StartPrintServer()
        {
            // Same steps as StartDataServer but for the print service, without firewall sync or
            // the update service. Here the instance is serialized after the server starts, inside
            // the block that stops the server on failure.
            try
            {
                lock (_lockPrintStatusObject)
                {
                    _printServerStatusChanging = true;
                    _printServerStatusException = null;
                }

                if (_printServer == null)
                {
                    // создание сервера
                    _printServer = CreatePrintServer(_appInst, _appSettings);
                    if (_printServer != null)
                        _printServer.OnServerRestart += OnPrintServerRestart;
                    _printServerStarted = false;
                }
                // тип сервера не позволяет запустить сервер
                if (_printServer == null)
                    return;

                // сервер уже запущен
                if (_printServerStarted)
                    return;

                Log.Write(string.Format("Запуск сервера печати базы данных '{0}'", Instance.Name));

                // Конфигурация web.config

                string reqPath = Path.Combine(GetRelativeServerDir(), "PrintService");
                string winPath = FolderInfo.GetPlatformPrintServiceDir();

                WebConfigInitializer.Initialize(_appInst.Folders.PrintServicePath, new[] { reqPath, winPath }, "Web.config");

                // запуск сервера, проверка
                _printServer.Start();
                try
                {
                    // сериализация параметров
                    string serial = _appInst.Serialize();

                    var client = new PrintingServiceWebClient(_printServer.Protocol, "localhost", _printServer.Port);
                    client.Timeout = _waitServiceRespondTimeout;
                    client.InitializeService(serial);
                }
                catch (Exception ex)
                {
                    _printServer.Stop();
                    throw ex;
                }

                _printServerStarted = true;

                Log.Write(string.Format("Сервер печати базы данных '{0}' запущен", Instance.Name));
            }
            catch (Exception ex)
            {

                lock (_lockPrintStatusObject)
                {
                    _printServerStatusChanging = false;
                    // Stored so that GetPrintServerStatus reports Error with this message until
                    // the next start attempt clears it.
                    _printServerStatusException = ex;
                }
                throw;
            }
            finally
            {
                lock (_lockPrintStatusObject) { _printServerStatusChanging = false; }
            }
        }

        /// <summary>
        /// Остановить сервер печати
        /// </summary>
        public void StopPrintServer()
        {
            // Only the server object is stopped. Unlike StopDataServer, no dispose call is sent to
            // the printing service first.
            if (!_printServerStarted)
                return;

            if (_printServer == null)
                return;

            try
            {
                lock (_lockPrintStatusObject)
                {
                    _printServerStatusChanging = true;
                }
                
                Log.Write(string.Format("Остановка сервера печати базы данных '{0}'", Instance.Name));
                _printServer.Stop();
                Log.Write(string.Format("Сервер печати базы данных '{0}' остановлен", Instance.Name));

                _printServerStarted = false;
            }
            finally
            {
                lock (_lockPrintStatusObject) { _printServerStatusChanging = false; }
            }
        }

        /// <summary>
        /// Папка серверов по умолчанию.
        /// </summary>
        public static string DefaultServerPath
        {
            // Computed once and cached under a static lock: the directory of this assembly, then
            // two levels up. For example, an assembly in /opt/app/bin/x gives /opt/app/bin and
            // then /opt/app. Throws when a parent level is missing.
            get
            {
                lock (_lockDefaultServerPath)
                {
                    if (!String.IsNullOrEmpty(_defaultServerPath))
                        return _defaultServerPath;

                    _defaultServerPath = Path.GetDirectoryName(new Uri(typeof(AppInstanceServerNode).Assembly.CodeBase).LocalPath);

                    DirectoryInfo curConfigDir = Directory.GetParent(_defaultServerPath); //на уровень выше
                    if (curConfigDir == null)
                        throw new Exception("Неверная структура каталогов приложения.");

                    DirectoryInfo appDir = curConfigDir.Parent; //на уровень выше
                    if (appDir == null)
                        throw new Exception("Неверная структура каталогов приложения.");

                    _defaultServerPath = appDir.FullName;
                    return _defaultServerPath;
                }

            }
        }

        /// <summary>
        /// Returns null, and so no data server for this node, unless the settings have a server
        /// section, local server mode is on and the data service is enabled. A null result makes
        /// StartDataServer return without starting anything.
        /// </summary>
        private static Server CreateDataServer(AppInstance ai, AppInstanceSettings settings)
        {
            if (!settings.HasServerSettings)
                return null;
            if (!settings.LocalServerMode)
                return null;
            if (!settings.ServerSettings.DataService.Enabled)
                return null;

            // параметры сервера
            string phisPath = Path.Combine(DefaultServerPath, "DataService");
            // HttpPort and HttpsPort both take the configured port, and UseHttp and UseHttps are
            // set as opposites from the single UseHttps setting.
            Server res = CreateServer(
                "Alnotor.MobileSMARTS.DataService.dll",
                "Сервер данных " + ai.Name,
                new Settings(Settings.IsDebug)
                {
                    IsDataServer = true,
                    PhysicalPath = phisPath,
                    VirtualPath = "/MobileSMARTS",

                    HttpPort = (int)settings.ServerSettings.DataService.Port,
                    HttpsPort = (int)settings.ServerSettings.DataService.Port,
                    UseHttps = settings.ServerSettings.DataService.UseHttps,
                    UseHttp = !settings.ServerSettings.DataService.UseHttps,

                    WatchDogTimeout = MainServerSettings.Current.ConnectionWatchDogTimeout,
                });
            res.AddMappedPath("Documents", ai.Folders.MainDataFolder);
            res.AddMappedPath("Connections", ai.Folders.MainConnectionFolder);
            res.AddMappedPath("Update", ai.Folders.UpdatePath);
            res.AddMappedPath("Images", ai.Folders.UpdatePath);

            return res;
        }

        /// <summary>
        /// Print server counterpart of CreateDataServer. It requires server mode instead of local
        /// server mode and maps no extra folders.
        /// </summary>
        private static Server CreatePrintServer(AppInstance ai, AppInstanceSettings settings)
        {
            if (!settings.HasServerSettings)
                return null;
            if (!settings.ServerMode)
                return null;
            if (!settings.ServerSettings.PrintService.Enabled)
                return null;

            // параметры сервера
            string phisPath = Path.Combine(DefaultServerPath, "PrintService");
            Server res = CreateServer(
                "Alnotor.MobileSMARTS.PrintingService.dll",
                "Сервер печати " + ai.Name,
                new Settings(Settings.IsDebug)
                {
                    IsDataServer = false,
                    PhysicalPath = phisPath,
                    VirtualPath = "/MobileSMARTS",

                    HttpsPort = (int)settings.ServerSettings.PrintService.Port,
                    HttpPort = (int)settings.ServerSettings.PrintService.Port,
                    UseHttp = !settings.ServerSettings.PrintService.UseHttps,
                    UseHttps = settings.ServerSettings.PrintService.UseHttps,

                    WatchDogTimeout = MainServerSettings.Current.ConnectionWatchDogTimeout,
                });
            return res;
        }

        /// <summary>
        /// Uses the product version of the service dll. If the file cannot be read or has no
        /// product version, it falls back to the file version of this assembly.
        /// </summary>
        private static string GetServiceDllVersionString(string dllFilePath)
        {
            string versionString = null;
            try
            {
                FileVersionInfo res = FileVersionInfo.GetVersionInfo(dllFilePath);
                versionString = res.ProductVersion;
            }
            catch
            {
                //Продолжаем работать
            }
            if (string.IsNullOrEmpty(versionString))
            {
                //Пытаемся дать хоть какой-то вариант
                versionString = AssemblyFileInfo.GetFileVersion(typeof(AppInstanceServerNode).Assembly, false);
            }
            return versionString;
        }

        private static readonly Object _lock = new Object();
        /// <summary>
        /// The static lock serializes server creation across all nodes.
        /// </summary>
        private static Server CreateServer(string serviceDllName, string serverName, Settings sets)
        {
            lock (_lock)
            {
                // For example, a physical path P and the data service dll give the dll inside P's
                // bin folder, which is then read for its version.
                string serviceDllPath = Path.Combine(Path.Combine(sets.PhysicalPath, "bin"), serviceDllName);
                var serviceVersion = GetServiceDllVersionString(serviceDllPath);
                return new Server(serverName, serviceVersion, sets);
            }
        }

        /// <summary>
        /// Create AppInstanceInfo structure for this node
        /// </summary>
        public AppInstanceInfo CreateAppInstanceInfo(string serversBaseAddress)
        {
            // The active flags are filled only for servers that the base info marks as enabled.
            // The app description is loaded on a best-effort basis and stays as the base info set
            // it when loading fails.
            var ret = ManagerCoreBase.CreateAppInstanceInfo(Instance, InstanceSettings, serversBaseAddress);
            if (ret.IsDataServerEnabled)
            {
                ret.IsDataServerActive = IsDataServerStarted;
            }
            if (ret.IsPrintServerEnabled)
            {
                ret.IsPrintServerActive = IsPrintServerStarted;
            }
            try
            {
                ret.AppDescription = AppDescription.LoadFromFolder(_appInst.Folder);
            }
            catch
            {
                //Если не получилось - ну, значит, не получилось. 
            }
            return ret;
        }

    }

    
}
