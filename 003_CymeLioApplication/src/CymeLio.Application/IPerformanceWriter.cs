/*
 * Records one DataLoadTiming per asynchronous WriteAsync call.
 */
using CymeLio.Core.Models;

namespace CymeLio.Application;

public interface IPerformanceWriter
{
    Task WriteAsync(DataLoadTiming timing);
}
