namespace CymeLio.Tracking.Contracts
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = false)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.TrackingBatch))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.TrackingReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.TrackingEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.AuditPage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.ErrorPage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.ErrorBundle))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.ErrorUpdate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.Employee[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.TrackingLoginRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.TrackingLoginResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.ErrorStatistics))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.ActionStatistics))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.ReviewedError[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.PerformanceReport))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.PerformanceSamples))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.AttendanceSessionPage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.AttendanceSessionDetail))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.AttendanceTraceDossier))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.DeliveryRecord))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.DeliveryRecord[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.TrackingQueueStatus))]
    public partial class TrackingJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
