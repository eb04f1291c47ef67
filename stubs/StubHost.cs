// Stands in for the company's sync server (not part of the program): host, start options, and the state it keeps.
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Core.Seed;
using CymeLio.Infrastructure.Security;
using CymeLio.Infrastructure.Storage;

namespace CymeLio.Stubs;

/// <summary>Builds the stand-in. Options: --urls (default http://127.0.0.1:5080), --state FILE (FileAppStore, else memory),
/// --database-id GUID, --users FILE (default stub-users.json beside the program), --admin-user / --admin-password /
/// --device-code (replace those of the first user), --tracking-key (else CYMELIO_TRACKING_COLLECTOR_KEY, else the users file's).</summary>
public static class StubHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        var app = builder.Build();
        var options = StubOptions.Read(app.Configuration);
        app.MapSync(new SyncState(options));
        app.MapTracking(options.TrackingKey);
        return app;
    }
}

public sealed record StubUser(string UserName, string Password, string FullName = "", long UserTypeId = 1, string? DeviceCode = null);

public sealed record StubOptions(string TrackingKey, Guid? DatabaseId, string? StatePath, StubUser[] Users)
{
    private sealed record UsersFile(string TrackingKey = "", StubUser[]? Users = null);

    public static StubOptions Read(IConfiguration config)
    {
        var path = config["users"] ?? Path.Combine(AppContext.BaseDirectory, "stub-users.json");
        var file = File.Exists(path) ? JsonSerializer.Deserialize<UsersFile>(File.ReadAllText(path),
            new JsonSerializerOptions(JsonSerializerOptions.Web) { ReadCommentHandling = JsonCommentHandling.Skip })! : new UsersFile();
        var users = (file.Users ?? []).ToList();
        if (config["admin-user"] is not null || config["admin-password"] is not null || config["device-code"] is not null)
        {
            var first = users.FirstOrDefault() ?? new StubUser("admin", "", "Quản trị");
            first = first with { UserName = config["admin-user"] ?? first.UserName, Password = config["admin-password"] ?? first.Password, DeviceCode = config["device-code"] ?? first.DeviceCode };
            if (users.Count == 0) users.Add(first); else users[0] = first;
        }
        return new(config["tracking-key"] ?? config["CYMELIO_TRACKING_COLLECTOR_KEY"] ?? file.TrackingKey,
            Guid.TryParse(config["database-id"], out var id) ? id : null, config["state"], [.. users]);
    }
}

/// <summary>A device code the stand-in accepts. Device administration changes these fields (reset clears <see cref="Key"/>).</summary>
public sealed class StubDevice
{
    public long Id { get; set; }
    public long Revision { get; set; }
    public string Code { get; set; } = "";
    public string? Key { get; set; }
    public long UserId { get; set; }
    public bool IsActived { get; set; } = true;
    public bool IsDeleted { get; set; }
    public bool Revoked { get; set; }
    /// <summary>The release this device is required to run (require-version), 0 for none.</summary>
    public long RequiredReleaseId { get; set; }
    public long? ActivationVersion { get; set; }
    public string DeviceUuid { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string Scope { get; set; } = "wpf";
    public string Channel { get; set; } = "production";
    public DateTime? LastLoginAt { get; set; }
    public bool Usable => IsActived && !IsDeleted && !Revoked;
}

public sealed record StubSession(Guid Id, string Token, long UserId, AppPlatform Platform, DateTime ExpiresAt, long? DeviceId)
{
    public bool Ended { get; set; }
}

/// <summary>The signed-in caller of a request and the state read for it.</summary>
public sealed record Caller(StubSession Session, AppUser User, AppState State);

/// <summary>A whole answer (status, headers, JSON body); commands keep it to answer a repeated request id the same way.</summary>
public sealed record Answer(int Status, string Body, (string Name, string Value)[] Headers) : IResult
{
    public static Answer Refuse(int status, string message, params (string, string)[] headers) => new(status, JsonSerializer.Serialize(new { message }), headers);

    public Task ExecuteAsync(HttpContext context)
    {
        context.Response.StatusCode = Status;
        foreach (var (name, value) in Headers) context.Response.Headers[name] = value;
        context.Response.ContentType = "application/json; charset=utf-8";
        return context.Response.WriteAsync(Body);
    }
}

/// <summary>Audit entries of the services: the program sends its own to the tracking server; the stand-in drops these but keeps
/// their attendance traces (the last revision written of each), which AuditDispatcher then removes from the state, for the receipt reads.</summary>
public sealed class StubAudit : IAuditWriter, IDeviceContextProvider
{
    public readonly Dictionary<Guid, AttendanceTrace> Traces = [];
    public Task WriteAsync(AuditEntry entry)
    {
        if (entry.AttendanceTrace is { } trace) lock (Traces) Traces[trace.Id] = trace;
        return Task.CompletedTask;
    }
    public Task<string?> ExportAsync() => Task.FromResult<string?>(null);
    public DeviceContext Get() => new("", "CymeLio.Stubs", "", "");
}

/// <summary>What the stand-in keeps: the AppState (through the project's stores), devices, sessions, work-import receipts and answered requests.</summary>
public sealed partial class SyncState
{
    public readonly IAppStore Store;
    public readonly Guid DatabaseId;
    public readonly VietnamClock Clock = new();
    public readonly PasswordHasher Passwords = new();
    public readonly List<StubDevice> Devices = [];
    public readonly Dictionary<Guid, StubSession> Sessions = [];
    public readonly Dictionary<Guid, Answer> Answers = [];
    public readonly WorkImportState Imports = new();
    public readonly StubAudit Audit = new();
    public readonly SemaphoreSlim Gate = new(1, 1);
    public readonly object Lock = new();

    public SyncState(StubOptions options)
    {
        Store = options.StatePath is { } path ? new FileAppStore(path, Clock) : new MemoryAppStore(DefaultData.Create(), Clock);
        DatabaseId = Store.UpdateAsync(state => Seed(state, options)).GetAwaiter().GetResult();
    }

    private Guid Seed(AppState state, StubOptions options)
    {
        if (options.DatabaseId is not null || state.DatabaseId == Guid.Empty) state.DatabaseId = options.DatabaseId ?? Guid.NewGuid();
        foreach (var factory in FactoryCatalog.CreateFactories().Where(f => !state.Factories.Any(known => known.Id == f.Id)))
            state.Factories.Add(factory);
        // A department for each attendance menu at each factory it supports (the program cannot create departments).
        foreach (var menu in MenuCatalog.All.Where(m => MenuCatalog.IsAttendance(m.Id)))
            foreach (var factory in state.Factories.Where(f => MenuCatalog.SupportsFactory(menu.Id, f.Id)
                && !state.Parts.Any(p => p.FactoryId == f.Id && p.IsActive && p.DepartmentCode == menu.PartCode)))
                state.Parts.Add(new Part { Id = state.AllocateId(state.Parts), FactoryId = factory.Id, Code = menu.PartCode!, Name = menu.Title,
                    OrderNumber = state.Parts.Count(p => p.FactoryId == factory.Id) + 1 });
        foreach (var seed in options.Users)
        {
            var user = state.Users.FirstOrDefault(u => string.Equals(u.UserName, seed.UserName, StringComparison.OrdinalIgnoreCase));
            if (user is null)
                state.Users.Add(user = new AppUser
                {
                    Id = state.AllocateId(state.Users), UserName = seed.UserName, UserTypeId = seed.UserTypeId,
                    FullName = seed.FullName.Length > 0 ? seed.FullName : seed.UserName, Password = Passwords.Hash(seed.Password),
                    DelegateIds = [.. PermissionCatalog.AllIds],
                    FactoryGrants = [.. state.Factories.Select(f => new FactoryGrant { FactoryId = f.Id, PermissionIds = [.. PermissionCatalog.AllIds] })]
                });
            if (seed.DeviceCode is { Length: > 0 } code)
                Devices.Add(new StubDevice { Id = Devices.Count + 1, Code = code.Trim().ToUpperInvariant(), UserId = user.Id });
        }
        return state.DatabaseId;
    }
}

public static class SyncEndpoints
{
    // A method group taking only HttpContext would bind as a RequestDelegate and drop the IResult it returns (DeviceAdmin.cs and WpfReports.cs use this one too).
    internal static Delegate Handler(Func<HttpContext, Task<IResult>> handler) => handler;

    public static void MapSync(this WebApplication app, SyncState sync)
    {
        app.Use(async (context, next) =>
        {
            try { await next(context); }
            catch (Exception error) when (!context.Response.HasStarted && SyncState.Refusal(error) is { } refusal)
            {
                await refusal.ExecuteAsync(context);
            }
        });
        var api = app.MapGroup("api/sync");
        api.MapPost("device-challenge", Handler(sync.ChallengeAsync));
        api.MapPost("device-login", Handler(sync.DeviceLoginAsync));
        api.MapPost("login", Handler(sync.LoginAsync));
        var signedIn = api.MapGroup("").AddEndpointFilter(sync.AuthenticateAsync);
        signedIn.MapPost("logout", sync.Logout);
        signedIn.MapGet("account-state", sync.AccountState);
        signedIn.MapGet("snapshot", sync.Snapshot);
        signedIn.MapGet("attendance/{menu:int}", sync.Attendance);
        signedIn.MapGet("attendance/{menu:int}/receipts/{id:long}", sync.Receipt);
        signedIn.MapGet("attendance/{menu:int}/production", sync.Production);
        signedIn.MapGet("attendance/{menu:int}/entry", sync.Entry);
        signedIn.MapGet("product-lots", sync.ProductLotList);
        signedIn.MapGet("workers/{workerId:long}/transfer-preview", sync.TransferPreview);
        signedIn.MapGet("work-import/availability", (HttpContext c, DateOnly date) => sync.ImportSnapshotAsync(c, date, MenuId.WorkImportCreate));
        signedIn.MapGet("work-import/preview", (HttpContext c, DateOnly date) => sync.ImportSnapshotAsync(c, date, MenuId.WorkImportChecking));
        signedIn.MapGet("work-import/pending", Handler(sync.ImportPendingAsync));
        signedIn.MapGet("work-import/receipts/{id:long}", sync.ImportReceiptAsync);
        signedIn.MapPost("commands", Handler(sync.CommandAsync));
        signedIn.MapDeviceAdmin(sync);
        signedIn.MapWpfReports(sync);
    }
}
