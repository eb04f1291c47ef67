/*
 * Supplies the current DateTime through an interface, so implementations can vary.
 */
namespace CymeLio.Core.Rules;

public interface IVietnamClock
{
    DateTime Now { get; }
}
