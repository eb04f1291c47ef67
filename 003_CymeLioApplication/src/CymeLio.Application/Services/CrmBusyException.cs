/*
 * An HTTP request exception with a fixed busy message and status 503.
 */
using System.Net;

namespace CymeLio.Application.Services;

public sealed class CrmBusyException() : HttpRequestException("CRM đang bận. Hãy thử lại sau ít giây.", null, HttpStatusCode.ServiceUnavailable);
