/*
 * Declares a sender that sends stored statistics, computes the delay until the next send, and
 * keeps the last send date in storage.
 */
using Alnotor.Infrastructure.Statistics.Storage;
using System;

namespace Alnotor.Infrastructure.Statistics.Sender
{
    public interface IStatisticSender
    {
        bool IsEnabled { get; }

        bool Send(IStatisticStorage storage);

        TimeSpan GetNextPeriod(DateTime lastSendTime);

        void StoreLastSendDate(IStatisticStorage storage, DateTime date);

        DateTime GetLastSendDate(IStatisticStorage storage);
    }
}
