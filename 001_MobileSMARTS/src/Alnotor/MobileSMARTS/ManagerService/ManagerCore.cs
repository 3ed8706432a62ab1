/*
 * Keeps one server node for each database listed in the main server settings, keyed by database
 * Id. It exposes per-Id start, stop and status calls, and the status and info results come back as
 * JSON. Initialize starts statistics, creates the nodes and subscribes to settings reloads. Each
 * reload disposes the nodes whose Id vanished, updates the remaining ones and adds the new ones.
 * Deinitialize unsubscribes, disposes every node and stops statistics; all access to the node map
 * takes one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnotor.Infrastructure;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.Sender;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;
using Alnotor.MobileSMARTS.ManagerService.Statistic;
using Newtonsoft.Json;

namespace Alnotor.MobileSMARTS.ManagerService
{
    /// <summary>
    /// Узлы серверов всех баз данных из настроек сервера.
    /// </summary>
    public class ManagerCore : ManagerCoreBase
    {
        /// <summary>
        /// The single shared instance; the private constructor keeps others from being created.
        /// </summary>
        public static ManagerCore Instance { get; } = new ManagerCore();

        /// <summary>
        /// Serializes Initialize, Deinitialize, reloads and lookups, so the dictionary is never
        /// changed while another call reads it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<string, AppInstanceServerNode> _nodes = new Dictionary<string, AppInstanceServerNode>();
        /// <summary>
        /// Makes repeated Initialize or Deinitialize calls do nothing, and lets a reload that
        /// arrives after shutdown return early.
        /// </summary>
        private bool _initialized;

        private ManagerCore()
        {
        }

        public void Initialize()
        {
            lock (_lock)
            {
                if (_initialized)
                    return;
                _initialized = true;
                InitializeStatistic();
                // A null instance list is treated as empty.
                foreach (var instance in MainServerSettings.Current.AppInstances ?? new List<AppInstance>())
                    AddNode(instance);
                // Subscribed inside the lock after the nodes exist, so a reload, which takes the
                // same lock, waits until the initial set is complete.
                MainServerSettings.Current.Reloaded += OnSettingsReloaded;
            }
        }

        public void Deinitialize()
        {
            lock (_lock)
            {
                if (!_initialized)
                    return;
                _initialized = false;
                // A reload already waiting on the lock still returns early, because _initialized
                // is false by the time it gets in.
                MainServerSettings.Current.Reloaded -= OnSettingsReloaded;
                foreach (var node in _nodes.Values)
                    node.Dispose();
                _nodes.Clear();
                // Statistics are stopped before they are disposed.
                global::Alnotor.Infrastructure.Statistics.Statistic.Instance.Stop();
                global::Alnotor.Infrastructure.Statistics.Statistic.Instance.Dispose();
            }
        }

        private static void InitializeStatistic()
        {
            PerformanceInfoEvent.StartTime = DateTime.Now;
            var processor = new TimerEventProcessor(new SimpleEventCollector(), null);
            // A performance event is sent each time before the processor handles its collected
            // events.
            processor.OnBeforeProcess += (s, e) => PerformanceInfoEvent.Send();
            var address = MainServerSettings.Current.StatisticsAddress;
            // The statistics database sits beside the settings file, giving
            // [CommonApplicationData]/Alnotor/MobileSMARTS/Statistics.db.
            var dbPath = Path.Combine(Path.GetDirectoryName(MainServerSettings.Current.Path), "Statistics.db");
            // An empty StatisticsAddress uses the sender's own default address; a set address gets
            // a seven-day sending interval.
            global::Alnotor.Infrastructure.Statistics.Statistic.Instance.Init(new PocoStatisticConfiguration(TargetStatisticType.Server)
            {
                Storage = new DBStatisticStorage(new SQLiteDBConnection(dbPath)),
                Sender = string.IsNullOrEmpty(address) ? new PeriodicSender(true) : new PeriodicSender(address, TimeSpan.FromDays(7)),
                EventProcessor = processor,
            });
            ComputerInfoEvent.Send();
        }

        private void AddNode(AppInstance instance)
        {
            var node = AppInstanceServerNode.CreateNode(instance);
            // The node is stored even when it has no server, so info and status calls still find
            // every database.
            _nodes[instance.Id] = node;
            if (!node.HasServer)
                return;
            // A failing start is logged and swallowed, so one broken database does not stop the
            // others or the caller.
            try
            {
                node.StartServers();
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Ошибка запуска серверов базы данных '{0}'", instance.Name), ex);
            }
        }

        private void OnSettingsReloaded(object sender, EventArgs e)
        {
            lock (_lock)
            {
                if (!_initialized)
                    return;
                var instances = MainServerSettings.Current.AppInstances ?? new List<AppInstance>();
                // ToList takes a snapshot of the ids to remove, because the dictionary cannot be
                // changed while its keys are enumerated.
                foreach (var id in _nodes.Keys.Where(id => instances.All(i => i.Id != id)).ToList())
                {
                    _nodes[id].Dispose();
                    _nodes.Remove(id);
                }
                foreach (var instance in instances)
                {
                    // Example: the map holds {A, B} and the settings now list {B, C}; A was
                    // disposed above, B is updated here, and C gets a new node.
                    if (_nodes.TryGetValue(instance.Id, out var node))
                        node.UpdateByNewInstance(instance);
                    else
                        AddNode(instance);
                }
            }
        }

        /// <summary>
        /// A null or unknown id both lead to the exception, which is thrown after the lock is
        /// released.
        /// </summary>
        private AppInstanceServerNode GetNode(string id)
        {
            lock (_lock)
            {
                if (id != null && _nodes.TryGetValue(id, out var node))
                    return node;
            }
            throw new ArgumentException(string.Format("База данных с идентификатором '{0}' не найдена", id));
        }

        public string GetServerAppInstanceInfos(string serversBaseAddress)
        {
            List<AppInstanceServerNode> nodes;
            // The node list is copied under the lock and the JSON is built outside it, so building
            // the info does not hold the lock.
            lock (_lock)
                nodes = _nodes.Values.ToList();
            return JsonConvert.SerializeObject(nodes.Select(n => n.CreateAppInstanceInfo(serversBaseAddress)).ToList());
        }

        public string GetAppInstanceInfoById(string serversBaseAddress, string id)
        {
            return JsonConvert.SerializeObject(GetNode(id).CreateAppInstanceInfo(serversBaseAddress));
        }

        public byte[] GetAppDescriptionFileById(string id)
        {
            // The file is read straight from the database folder; a missing file reaches the
            // caller as an IO exception.
            return File.ReadAllBytes(Path.Combine(GetNode(id).Instance.Folder, AppDescription.FileName));
        }

        /// <summary>
        /// Each control call resolves the node first, so an unknown id fails before any server is
        /// touched.
        /// </summary>
        public void StartDataServer(string id) => GetNode(id).StartDataServer();

        public void StopDataServer(string id) => GetNode(id).StopDataServer();

        public void StartPrintServer(string id) => GetNode(id).StartPrintServer();

        public void StopPrintServer(string id) => GetNode(id).StopPrintServer();

        /// <summary>
        /// The status object is returned as JSON text.
        /// </summary>
        public string GetDataServerStatus(string id) => JsonConvert.SerializeObject(GetNode(id).GetDataServerStatus());

        public string GetPrintServerStatus(string id) => JsonConvert.SerializeObject(GetNode(id).GetPrintServerStatus());
    }
}
