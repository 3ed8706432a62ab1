/*
 * Admin window that edits the shared server settings, saves them on demand, controls the Windows
 * service and checks the local manager service every three seconds. A source-updated handler sets
 * MainServerParametersUpdated, and only a successful save clears it. Service commands wait up to
 * 60 seconds on the calling thread for the target state. Status checks go through a helper, and
 * their results are posted back to the dispatcher before the text changes.
 */
using System;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    /// <summary>
    /// Главное окно: настройки сервера и состояние его сервиса управления.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string ServiceName = "Alnotor.MobileSMARTS.Server";
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so RequestStatus is started from there every 3
        /// seconds.
        /// </summary>
        private readonly DispatcherTimer _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

        public MainWindow()
        {
            InitializeComponent();
            // The window edits the shared settings object itself, so unsaved edits are visible to
            // anything else in this process that reads MainServerSettings.Current.
            ServerSettings = MainServerSettings.Current;
            EditorHost.Content = new MainServerEditor(this) { DataContext = ServerSettings };
            _statusTimer.Tick += (s, e) => RequestStatus();
            _statusTimer.Start();
            // Called once directly, so the status appears at once rather than after the first
            // tick.
            RequestStatus();
        }

        public MainServerSettings ServerSettings { get; }

        /// <summary>
        /// Параметры изменены и ещё не применены.
        /// </summary>
        public bool MainServerParametersUpdated { get; set; }

        public void OnMainServerSourceUpdated(object sender, DataTransferEventArgs args)
        {
            MainServerParametersUpdated = true;
        }

        /// <summary>
        /// Сохраняет настройки; запущенный сервер перечитывает файл.
        /// </summary>
        public void ButtonApplyMainServerSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ServerSettings.Save();
                // Runs only if Save did not throw, so after a failure the flag stays set.
                MainServerParametersUpdated = false;
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка сохранения настроек сервера", ex);
                MessageBox.Show(this, ex.Message, Title);
            }
        }

        public void ButtonStartWinService_Click(object sender, RoutedEventArgs e)
        {
            ControlService(service => service.Start(), ServiceControllerStatus.Running);
        }

        public void ButtonRestartWinService_Click(object sender, RoutedEventArgs e)
        {
            ControlService(service =>
            {
                // A service that is already stopped is simply started.
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    // Restart waits for a full stop first, because the service must be stopped
                    // before Start can succeed.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                }
                service.Start();
            }, ServiceControllerStatus.Running);
        }

        public void ButtonStopWinService_Click(object sender, RoutedEventArgs e)
        {
            ControlService(service => service.Stop(), ServiceControllerStatus.Stopped);
        }

        private void ControlService(Action<ServiceController> action, ServiceControllerStatus expected)
        {
            try
            {
                // Disposed after each command; an unknown service name fails on first use and
                // lands in the catch.
                using (var service = new ServiceController(ServiceName))
                {
                    action(service);
                    // WaitForStatus throws a timeout exception after 60 seconds, which the catch
                    // below logs and shows.
                    service.WaitForStatus(expected, TimeSpan.FromSeconds(60));
                }
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка управления службой сервера", ex);
                MessageBox.Show(this, ex.GetLastMessage(), Title);
            }
        }

        private void RequestStatus()
        {
            var protocol = ServerSettings.UseHttps ? "https" : "http";
            var port = ServerSettings.UseHttps ? ServerSettings.HttpsPort : ServerSettings.HttpPort;
            // Timeout is in milliseconds, so an unanswered Ping gives up after 5 seconds.
            var client = new ManagerServiceWebClient(protocol, "localhost", port) { Timeout = 5000 };
            // Only a Ping that returns produces a Started status; the result callback is posted
            // through Dispatcher.BeginInvoke, so StatusText changes only on the UI thread.
            WebServiceCheckConnectionHelper.Instance.AddRequest(client.Url, () =>
            {
                client.Ping();
                return new WebServerStatus { Code = WebServerStatus.StatusCode.Started };
            }, req => Dispatcher.BeginInvoke(new Action(() => ShowStatus(req))));
        }

        private void ShowStatus(WebServiceCheckConnectionRequest req)
        {
            // Any code other than Started is shown as a lost connection together with its error
            // text, which may be empty.
            StatusText.Text = req.Result.Code == WebServerStatus.StatusCode.Started
                ? $"Сервер работает: {req.ServiceUrl}"
                : $"Нет связи с сервером {req.ServiceUrl}: {req.Result.ErrDescription}";
        }
    }
}
