/*
 * Keeps one settings object per derived type, stored as indented JSON at <common
 * data>\<Company>\<AppName>\<type name>.json. The first read of Instance builds the object, loads
 * or creates the file through Init and TryLoad, then turns on auto-reload. Auto-reload uses a
 * one-shot timer that checks the file's last write time every two seconds and reloads only when it
 * has changed. A reload copies values into the existing object, so references handed out earlier
 * see the new settings, and Reloaded is raised. When loading fails, a .bak copy is kept and the
 * file is rewritten from the current values.
 */
using System;
using System.IO;
using System.Linq;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Threading;
using System.Reflection;
using Alnotor.Core.Rfid.Helpers;

namespace Alnotor.Core
{
    /// <summary>
    /// Настройки приложения. Singleton. JSON-файл загружается при первом обращении к свойству Instance
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class ConfigBase<T> : IConfigBase
        where T : ConfigBase<T>, new()
    {
        protected ConfigBase()
        {
            _serializer = new JsonSerializer();
        }

        /// <summary>
        /// Singleton
        /// </summary>
        static object syncRoot = new object();
        static volatile T _instance = null;
        /// <summary>
        /// Double-checked locking: the object is fully loaded before it is published to the
        /// volatile field, so no other thread gets a half-loaded instance. syncRoot is also the
        /// lock the reload tick takes.
        /// </summary>
        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (syncRoot)
                    {
                        if (_instance == null)
                        {
                            var instance = new T();
                            instance.Init();
                            instance.AutoReload = true;
                            _instance = instance;
                        }
                    }
                }

                return _instance;
            }
        }

        const int ReloadIntervalMs = 2000;
        JsonSerializer _serializer = null;
        Timer _autoReloadTimer;

        private void InitTimer()
        {
            _autoReloadTimer = TimerHelper.GetTimer(AutoReloadTick, ReloadIntervalMs);
        }

        /// <summary>
        /// Задаёт имя компании и файла настроек, создаёт папку и загружает настройки. Вызывается при первом обращении к Instance
        /// </summary>
        public void Init()
        {
            // Path is built from Company, AppName and SettingsFileName and cached on first use, so
            // these must be set before TestAndCreateDir reads it.
            Company = "Alnotor";
            SettingsFileName = GetType().Name;
            TestAndCreateDir();          //если папки нет         
            TryLoad();                   //грузим либо создаем дефолтные настройки 
        }

        private void TestAndCreateDir()
        {
            string dir = System.IO.Path.GetDirectoryName(Path);
            if (Directory.Exists(dir) == false)
            {
                Directory.CreateDirectory(dir);
                IOHelper.GrantAccess(dir);
            }
        }

        [JsonIgnore]
        [Browsable(false)]
        public abstract string AppName { get; }  //наследуется от приложения

        [JsonIgnore]
        [Browsable(false)]
        public virtual string Company { get; private set; }

        [JsonIgnore]
        [Browsable(false)]
        public virtual string SettingsFileName { get; private set; }

        /// <summary>
        /// The path is cached after it is first built, so later changes to Company or AppName do
        /// not move the file. Example: a type AppSettings under application Scanner gives
        /// &lt;common data&gt;\&lt;Company&gt;\Scanner\AppSettings.json.
        /// </summary>
        string _path;
        [JsonIgnore]
        [Browsable(false)]
        public virtual string Path
        {
            get
            {
                if (string.IsNullOrEmpty(_path))
                {
                    var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Company);
                    folder = System.IO.Path.Combine(folder, AppName);
                    _path = System.IO.Path.Combine(folder, SettingsFileName + ".json");
                }
                return _path;
            }
        }

        #region Reload
        bool _autoReload = false;
        /// <summary>
        /// Automatically reload settings file every two seconds when it has changed.
        /// </summary>
        [JsonIgnore]
        [Browsable(false)]
        public bool AutoReload
        {
            get
            {
                return _autoReload;
            }
            set
            {
                // Setting the current value does nothing, so a timer that is already armed is not
                // reset.
                if (_autoReload == value)
                    return;

                _autoReload = value;
                if (_autoReload)
                {
                    // The timer is created on first use, and GetTimer already arms it; Set then
                    // re-arms it for a full interval.
                    if (_autoReloadTimer == null)
                        InitTimer();

                    _autoReloadTimer.Set(ReloadIntervalMs);
                }
                else
                {
                    _autoReloadTimer?.Stop();
                }
            }
        }
        #endregion

        /// <summary>
        /// Сохраняет данные в JSON-файл.
        /// </summary>
        public void Save()
        {
            TestAndCreateDir();      //если папки нет

            lock (lockObject)
            {
                // File.CreateText truncates the existing file. The lock is shared with TryLoad for
                // the same T, so within this process a load never reads half-written JSON.
                using (var sw = File.CreateText(Path))
                {
                    var jsonStr = JsonConvert.SerializeObject(this, Formatting.Indented);
                    sw.Write(jsonStr);
                }
            }
            IOHelper.GrantAccess(Path);
            OnSaved();
        }

        protected virtual void OnSaved()
        {
        }

        /// <summary>
        /// A readable file is copied into this object and Reloaded is raised. A missing file throws
        /// FileNotFoundException, fails the File.Exists filter and falls to the general handler, so
        /// defaults are written with no backup. A file that exists but cannot be parsed is copied
        /// to a .bak file and then overwritten with the current values.
        /// </summary>
        public void TryLoad()
        {
            bool loaded = false;
            try
            {
                lock (lockObject)
                {
                    using (var sr = File.OpenText(Path))
                    {
                        var jResult = _serializer.Deserialize(sr, this.GetType());
                        ReInitSelf(jResult);
                        loaded = true;
                    }
                }
            }
            catch (IOException) when (File.Exists(Path)) //file is busy: keep it, the next tick reads it again
            {
                return;
            }
            catch (Exception) //any kind of load exception
            {
                if (File.Exists(Path))
                {
                    //try to create backup
                    try
                    {
                        var backDir = System.IO.Path.GetDirectoryName(Path);
                        // GetFileNameWithoutExtension drops the .json extension, so
                        // AppSettings.json is backed up as AppSettings.bak, replacing any earlier
                        // backup.
                        var backFilename = System.IO.Path.GetFileNameWithoutExtension(Path) + ".bak";
                        var backPath = System.IO.Path.Combine(backDir, backFilename);
                        File.Copy(Path, backPath, true);
                    }
                    catch
                    {
                    }
                }

                //re-save this to file
                this.Save();
            }

            if (loaded)
                OnReloaded();

            //update last write time
            if (File.Exists(Path))
                _lastWriteTimeUtc = File.GetLastWriteTimeUtc(Path);
        }

        /// <summary>
        /// Copies only public writable properties that lack JsonIgnore, so the object returned by
        /// Instance stays the same object. A deserialized object of a different exact type is
        /// ignored.
        /// </summary>
        private void ReInitSelf(object deserialized)
        {
            if (GetType() != deserialized.GetType())
                return;

            //set read/write props to this
            foreach (var pr in deserialized.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && !Attribute.IsDefined(p, typeof(JsonIgnoreAttribute))).ToList())
            {
                var val = pr.GetValue(deserialized, null);
                pr.SetValue(this, val, null);
            }
        }

        public event EventHandler Reloaded;
        private void AutoReloadTick(object state)   //автоматически перезагружает файл
        {
            // Holding syncRoot makes a tick wait while Instance is being created. The timer is
            // re-armed in finally, and only while AutoReload is on, so the next check starts a
            // full interval after this one ends and ticks never overlap.
            lock (syncRoot)
            {
                try
                {
                    if (File.Exists(Path) && File.GetLastWriteTimeUtc(Path) != _lastWriteTimeUtc)
                        TryLoad();
                }
                finally
                {
                    if (AutoReload)
                        _autoReloadTimer.Set(ReloadIntervalMs);
                }
            }
        }

        DateTime _lastWriteTimeUtc;
        protected void OnReloaded()
        {
            Reloaded?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// This is a static field in a generic class, so each closed type T has its own lock,
        /// shared by Save and TryLoad on that type.
        /// </summary>
        static object lockObject = new object();
    }

    public abstract class ConfigBase<T, App> : ConfigBase<T>
        where T : ConfigBase<T, App>, new()
        where App : ApplicationBase<App>
    {
        /// <summary>
        /// Reads App's public static Instance property through reflection; FlattenHierarchy finds
        /// it even when it is declared on a base class of App. The result is cast to
        /// IApplicationBase to read AppName.
        /// </summary>
        public override string AppName => (typeof(App).GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .GetValue(null, null) as IApplicationBase).AppName;


    }
}
