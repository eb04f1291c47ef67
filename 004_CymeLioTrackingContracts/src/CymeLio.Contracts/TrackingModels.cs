using System.Text.Json;
using System.Text.Json.Serialization;

namespace CymeLio.Tracking.Contracts
{
    [JsonSerializable(typeof(TrackingBatch))]
    [JsonSerializable(typeof(TrackingReceipt))]
    [JsonSerializable(typeof(TrackingEnvelope))]
    [JsonSerializable(typeof(AuditPage))]
    [JsonSerializable(typeof(ErrorPage))]
    [JsonSerializable(typeof(ErrorBundle))]
    [JsonSerializable(typeof(ErrorUpdate))]
    [JsonSerializable(typeof(Employee[]))]
    [JsonSerializable(typeof(TrackingLoginRequest))]
    [JsonSerializable(typeof(TrackingLoginResponse))]
    [JsonSerializable(typeof(ErrorStatistics))]
    [JsonSerializable(typeof(ActionStatistics))]
    [JsonSerializable(typeof(ReviewedError[]))]
    [JsonSerializable(typeof(PerformanceReport))]
    [JsonSerializable(typeof(PerformanceSamples))]

    [JsonSerializable(typeof(AttendanceSessionPage))]
    [JsonSerializable(typeof(AttendanceSessionDetail))]
    [JsonSerializable(typeof(AttendanceTraceDossier))]
    [JsonSerializable(typeof(DeliveryRecord))]
    [JsonSerializable(typeof(DeliveryRecord[]))]
    [JsonSerializable(typeof(ClientDeliveryRecord))]
    [JsonSerializable(typeof(ClientDeliveryRecord[]))]
    [JsonSerializable(typeof(TrackingQueueStatus))]
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false)]
    public partial class TrackingJson : JsonSerializerContext {}
}
