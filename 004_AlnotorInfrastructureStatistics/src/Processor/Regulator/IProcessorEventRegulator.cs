/*
 * Declares tuning values for processing: timer interval, capacity, batch size and whether data can
 * be processed now.
 */
namespace Alnotor.Infrastructure.Statistics.Processor.Regulator
{
    public interface IProcessorEventRegulator
    {
        int GetTimerInterval();

        bool CanProcessData();

        int GetMaxCapacity();

        int GetMaxEventPerIteration();
    }
}
