/*
 * Defines the kinds of client or server that a statistics setup can target. Also defines the
 * configuration bundle of storage, sender and event processor, plus an auto-start flag.
 */
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.Sender;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.Storage.DB;

namespace Alnotor.Infrastructure.Statistics
{
    public enum TargetStatisticType
    {
        /// <summary>
        /// Unknown is zero, which is the enum's default value.
        /// </summary>
        Unknown = 0,
        ClientCom = 1,
        ClientCE = 2,
        ClientAndroid = 3,
        ClientWin = 4,
        ClientPanel = 5,
        ServerPrint = 6,
        ServerBase = 7,
        Server = 8,
    }

    public interface IStatisticConfiguration
    {
        TargetStatisticType TargetType { get; }
        bool AutoStart { get; set; }

        IStatisticStorage Storage { get; }
        IStatisticSender Sender { get; }
        IEventProcessor EventProcessor { get; }
    }
}
