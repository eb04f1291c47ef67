/*
 * Immutable record pairing an optional hash reference string with an integer device id.
 */
using System.Text.Json.Serialization;

namespace CymeLio.Tracking.Contracts;

public record DeliveryRecord
{
    public string? HashRef { get; init; }
    public int DeviceId { get; init; }
}
