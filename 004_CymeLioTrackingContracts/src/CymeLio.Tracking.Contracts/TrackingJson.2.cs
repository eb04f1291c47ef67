/*
 * Defines a System.Text.Json source-generation context for the tracking models, so they can be
 * serialized and deserialized without runtime reflection. The class body is empty because the
 * System.Text.Json source generator fills in this partial class with metadata for each type named
 * in a JsonSerializable attribute. Callers pass this context, or one of its generated type-info
 * properties, to JsonSerializer. A type not registered here has no metadata in this context, which
 * is why element types and their arrays, such as DeliveryRecord and DeliveryRecord[], are each
 * listed separately.
 */
namespace CymeLio.Tracking.Contracts
{
    // These options apply to every registered type. CamelCase turns a C# property named OrderId
    // into the JSON key orderId when writing. Case-insensitive matching lets a reader bind
    // orderId, OrderId or ORDERID to that same property. WriteIndented set to false writes compact
    // JSON with no line breaks or indentation.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = false)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.TrackingBatch))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.TrackingReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.TrackingEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.AuditPage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.ErrorPage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.ErrorBundle))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.ErrorUpdate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.Employee[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.TrackingLoginRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.TrackingLoginResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.ErrorStatistics))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.ActionStatistics))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.ReviewedError[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.PerformanceReport))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.PerformanceSamples))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.AttendanceSessionPage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.AttendanceSessionDetail))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.AttendanceTraceDossier))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.DeliveryRecord))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.DeliveryRecord[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.ClientDeliveryRecord))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.ClientDeliveryRecord[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.TrackingQueueStatus))]
    public partial class TrackingJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
