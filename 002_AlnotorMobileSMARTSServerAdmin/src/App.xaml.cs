using System;
using System.Windows;
using System.Diagnostics;
using Alnotor.Infrastructure;
using System.Threading;

namespace Alnotor.MobileSMARTS.ServerAdmin
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        private Mutex _appMutex;
        private Boolean _appCreatedNewMutex;
        
        public App()
        {
            // The mutex is created already owned, and only the first instance gets
            // _appCreatedNewMutex true. Later instances use that flag at startup to hand off to
            // the running one.
            _appMutex = new Mutex(true, "Alnotor.MobileSMARTS.ServerAdmin-D2D7F906-E7A4-4bf9-8F71-2D8AB4E0A5D6", out _appCreatedNewMutex);
            Startup += App_Startup;

            // Инициализация логирования для всех компонентов
            Log.Initialize(FolderInfo.GetLogFilePath(FolderInfo.LevelType.AppDataDir, FolderInfo.LogFunction.Logs, "", null), false, "All", false);
        }

        /// <summary>
        /// Releases the mutex handle when the application object is finalized. The field is nulled
        /// so a second pass does nothing.
        /// </summary>
        ~App()
        {
            if (_appMutex != null)
            {
                _appMutex.Close();
                _appMutex = null;
            }
        }
 
        void App_Startup(object sender, StartupEventArgs e)
        {
            // Основное приложение запущено. Завершения с выдачей доп.
            // сообщения не требуется.
            if (_appCreatedNewMutex)
                return;

            // Этот процесс был запущен из командной строки, либо из самого ServerAdmin-а но (т.к. уже существует
            // mutex с таким же именем в давно запущеной программе - "CreatedNewMutex=false"), Ищим существующий
            // запущенный процесс. Если нашли - выводим его на переднний план, т.к. наш процесс все равно завершается,
            // чтобы не дублировать функционал приложения.

            Process foundedProcess = Utils.FindRunningProcess();
            // If no other process is found, this instance keeps running as normal.
            if (foundedProcess == null)
                return;

            // This instance shuts down only after the existing window was brought forward. If that
            // window was not found, it stays open.
            if (Utils.OpenStartedMainWindow(foundedProcess))
                Application.Current.Shutdown();
        }
    }
  




}
