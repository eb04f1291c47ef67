CREATE TABLE AuditLog (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EventId TEXT NOT NULL UNIQUE,
    Kind TEXT NOT NULL,
    OccurredAtUtc INTEGER NOT NULL,
    RecordedAtUtc INTEGER NOT NULL,
    UserId INTEGER,
    Application TEXT NOT NULL,
    DeviceId TEXT NOT NULL,
    AppSessionId TEXT NOT NULL,
    SessionId TEXT NOT NULL,
    CorrelationId TEXT NOT NULL,
    RequestId TEXT NOT NULL,
    Operation TEXT NOT NULL,
    Payload TEXT NOT NULL,
    Sha256 TEXT NOT NULL,
    ByteCount INTEGER NOT NULL,
    IsSync INTEGER NOT NULL DEFAULT 0,
    SyncedAtUtc INTEGER,
    IsRejected INTEGER NOT NULL DEFAULT 0,
    LastAttemptId TEXT,
    AttemptCount INTEGER NOT NULL DEFAULT 0,
    NextAttemptAtUtc INTEGER NOT NULL DEFAULT 0,
    LastErrorCode TEXT
);
CREATE TABLE AuditMigration (
    Source TEXT PRIMARY KEY,
    ImportedAtUtc INTEGER NOT NULL
);
