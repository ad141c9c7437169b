/*
 * Builds the SQLite schema for the data layer in a single migration and takes it down again. Up
 * creates fifteen tables, ordering them so that each table a foreign key points at exists before
 * the table that points at it. It then adds every index once its table exists. Down drops the same
 * fifteen tables, removing each referencing table before the table it references. If this is the
 * first migration the assembly lists, MigrationRepairs collects its CreateTable names and marks it
 * applied only when all of those tables already exist. Adding or renaming a table here therefore
 * changes what that check requires.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Allalin.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Event rows keyed by a Guid stored as TEXT. OccurredAtUtcTicks holds the time as an
            // INTEGER tick count, so ordering and range filters compare numbers, not strings.
            // ConnectionId and ConnectionLabel are plain nullable columns with no foreign key, so
            // a row stays after the connection it names is deleted.
            migrationBuilder.CreateTable(
                name: "ActivityLog",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OccurredAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Outcome = table.Column<int>(type: "INTEGER", nullable: false),
                    ConnectionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ConnectionLabel = table.Column<string>(type: "TEXT", nullable: true),
                    Subject = table.Column<string>(type: "TEXT", nullable: true),
                    Message = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id alone is the key; nothing else in this table is unique, so two rows may
                    // share every other value.
                    table.PrimaryKey("PK_ActivityLog", x => x.Id);
                });

            // Log rows whose Severity, Category, Source, EventCode, Message, ProcessId and
            // ThreadId are not nullable, so every insert must supply them. Target, Details, the
            // connection columns, ExceptionType and StackTrace may be left null.
            migrationBuilder.CreateTable(
                name: "ApplicationLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OccurredAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    Severity = table.Column<int>(type: "INTEGER", nullable: false),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    Source = table.Column<string>(type: "TEXT", nullable: false),
                    EventCode = table.Column<string>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false),
                    Target = table.Column<string>(type: "TEXT", nullable: true),
                    Details = table.Column<string>(type: "TEXT", nullable: true),
                    ConnectionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ConnectionLabel = table.Column<string>(type: "TEXT", nullable: true),
                    ExceptionType = table.Column<string>(type: "TEXT", nullable: true),
                    StackTrace = table.Column<string>(type: "TEXT", nullable: true),
                    ProcessId = table.Column<int>(type: "INTEGER", nullable: false),
                    ThreadId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApplicationLogs", x => x.Id);
                });

            // Received connection references. OwnerDeviceId, RemoteConnectionId and
            // RemoteWorkspaceId carry no foreign key in this schema, so nothing here checks or
            // cascades them. maxLength 256 stays in the model only: SQLite does not limit the
            // length of a TEXT column, so a longer value is stored unless it is checked before
            // saving.
            migrationBuilder.CreateTable(
                name: "SharedConnectionReferences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerDeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerPairedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    RemoteConnectionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RemoteWorkspaceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    WorkspaceName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    OwnerName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    ProviderType = table.Column<int>(type: "INTEGER", nullable: false),
                    Permissions = table.Column<int>(type: "INTEGER", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    ReceivedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    ExpiresAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SharedConnectionReferences", x => x.Id);
                });

            // Principal table for Snippets.PackageId, which is why it is created before Snippets.
            migrationBuilder.CreateTable(
                name: "SnippetPackages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SnippetPackages", x => x.Id);
                });

            // Queued transfers. The timestamps are DateTimeOffset values in TEXT columns, unlike
            // the tick columns elsewhere. ConnectionId has no foreign key, so deleting a
            // connection leaves its queued transfers in place. BytesTransferred defaults to 0 when
            // an insert leaves it out. This table is created before UploadSessions, which
            // references it.
            migrationBuilder.CreateTable(
                name: "TransferQueueItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConnectionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourcePath = table.Column<string>(type: "TEXT", nullable: false),
                    DestPath = table.Column<string>(type: "TEXT", nullable: false),
                    Operation = table.Column<int>(type: "INTEGER", nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ExpectedRemoteSize = table.Column<long>(type: "INTEGER", nullable: true),
                    ExpectedRemoteModifiedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    FollowUpConnectionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FollowUpDestPath = table.Column<string>(type: "TEXT", nullable: true),
                    LastErrorReason = table.Column<int>(type: "INTEGER", nullable: true),
                    LastErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    BytesTransferred = table.Column<long>(type: "INTEGER", nullable: false, defaultValue: 0L),
                    TotalBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    FailureReason = table.Column<int>(type: "INTEGER", nullable: true),
                    FailureMessage = table.Column<string>(type: "TEXT", nullable: true),
                    DismissedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransferQueueItems", x => x.Id);
                });

            // Key-value rows keyed by the string Key itself, so a second row with the same key
            // breaks the primary key. Value is not nullable, so an entry either has a string or
            // has no row at all.
            migrationBuilder.CreateTable(
                name: "UiState",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UiState", x => x.Key);
                });

            // Created before Connections and SharingGrants, whose foreign keys point at it.
            // SharesNewConnections is a bool stored as INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "Workspaces",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    SharesNewConnections = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Workspaces", x => x.Id);
                });

            // PackageId is nullable, so a snippet may belong to no package.
            migrationBuilder.CreateTable(
                name: "Snippets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Command = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Category = table.Column<string>(type: "TEXT", nullable: true),
                    Tags = table.Column<string>(type: "TEXT", nullable: true),
                    PackageId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AlwaysConfirm = table.Column<bool>(type: "INTEGER", nullable: false),
                    RunCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    LastUsedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Snippets", x => x.Id);
                    // Deleting a SnippetPackages row keeps its snippets and sets their PackageId
                    // to null. When foreign keys are enforced, a non-null PackageId must match an
                    // existing package.
                    table.ForeignKey(
                        name: "FK_Snippets_SnippetPackages_PackageId",
                        column: x => x.PackageId,
                        principalTable: "SnippetPackages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Per-transfer session state held as one TEXT value, with its own update time in
            // ticks.
            migrationBuilder.CreateTable(
                name: "UploadSessions",
                columns: table => new
                {
                    TransferId = table.Column<Guid>(type: "TEXT", nullable: false),
                    State = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // TransferId is both the primary key and the foreign key. A transfer therefore
                    // has at most one session row, and a session row needs an existing queue item.
                    table.PrimaryKey("PK_UploadSessions", x => x.TransferId);
                    // Cascade removes the session when its TransferQueueItems row is deleted.
                    table.ForeignKey(
                        name: "FK_UploadSessions_TransferQueueItems_TransferId",
                        column: x => x.TransferId,
                        principalTable: "TransferQueueItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // WorkspaceId is required, so every connection belongs to exactly one workspace.
            // MountAsDrive defaults to false, stored as 0, for inserts that omit it. This table is
            // created before the five tables that reference it.
            migrationBuilder.CreateTable(
                name: "Connections",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkspaceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProviderType = table.Column<int>(type: "INTEGER", nullable: false),
                    CredentialReference = table.Column<string>(type: "TEXT", nullable: false),
                    RootPath = table.Column<string>(type: "TEXT", nullable: false),
                    LocalFolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    MountAsDrive = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    SyncFilters = table.Column<string>(type: "TEXT", nullable: true),
                    Tags = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Connections", x => x.Id);
                    // Deleting a workspace deletes its connections, and through their own cascades
                    // the matching rows in CachedStorageItems, SharedConnectionAccesses,
                    // SharingGrants, SharingInvitations and SshTunnels.
                    table.ForeignKey(
                        name: "FK_Connections_Workspaces_WorkspaceId",
                        column: x => x.WorkspaceId,
                        principalTable: "Workspaces",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Cached listing of remote items, with the synced columns nullable until an item has
            // been synced.
            migrationBuilder.CreateTable(
                name: "CachedStorageItems",
                columns: table => new
                {
                    ConnectionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Size = table.Column<long>(type: "INTEGER", nullable: true),
                    ModifiedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    IsFolder = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastRefreshedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    SyncedSize = table.Column<long>(type: "INTEGER", nullable: true),
                    SyncedModifiedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SyncedContentHash = table.Column<string>(type: "TEXT", nullable: true),
                    SyncedHashAlgorithm = table.Column<string>(type: "TEXT", nullable: true),
                    LastSyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SyncedRemoteTag = table.Column<string>(type: "TEXT", nullable: true),
                    SyncedRemoteTimeVerifiedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // One row per path within a connection. For example, connection A with "/x"
                    // and connection B with "/x" can both exist, but a second "/x" for A breaks
                    // the key. ConnectionId leads the key, so lookups by connection alone can use
                    // it.
                    table.PrimaryKey("PK_CachedStorageItems", x => new { x.ConnectionId, x.Path });
                    // Cascade clears a connection's cached items when the connection is deleted.
                    table.ForeignKey(
                        name: "FK_CachedStorageItems_Connections_ConnectionId",
                        column: x => x.ConnectionId,
                        principalTable: "Connections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Records a device's access to a connection. A unique index declared further down
            // limits this to one row per device and connection.
            migrationBuilder.CreateTable(
                name: "SharedConnectionAccesses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DevicePairedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    ConnectionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastAccessedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SharedConnectionAccesses", x => x.Id);
                    // The access row is removed together with its connection.
                    table.ForeignKey(
                        name: "FK_SharedConnectionAccesses_Connections_ConnectionId",
                        column: x => x.ConnectionId,
                        principalTable: "Connections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A grant is scoped to either a workspace or a connection. Each scope column has its
            // own foreign key and cascade.
            migrationBuilder.CreateTable(
                name: "SharingGrants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DevicePairedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    WorkspaceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ConnectionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Role = table.Column<int>(type: "INTEGER", nullable: false),
                    Permissions = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SharingGrants", x => x.Id);
                    // Exactly one scope must be set. In SQLite, IS NULL yields 1 or 0. Workspace
                    // set and connection null gives 0 <> 1, which is accepted. Both null gives 1
                    // <> 1, and both set gives 0 <> 0; each of these fails the check.
                    table.CheckConstraint("CK_SharingGrants_OneScope", "(\"WorkspaceId\" IS NULL) <> (\"ConnectionId\" IS NULL)");
                    // Connection-scoped grants go when their connection is deleted, including when
                    // a workspace delete cascades into Connections.
                    table.ForeignKey(
                        name: "FK_SharingGrants_Connections_ConnectionId",
                        column: x => x.ConnectionId,
                        principalTable: "Connections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Workspace-scoped grants go directly when their workspace is deleted.
                    table.ForeignKey(
                        name: "FK_SharingGrants_Workspaces_WorkspaceId",
                        column: x => x.WorkspaceId,
                        principalTable: "Workspaces",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Invitations for a device to a connection. FailedAttempts is required, while the
            // last-attempt, delivered and answered times stay null until those events are
            // recorded.
            migrationBuilder.CreateTable(
                name: "SharingInvitations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DevicePairedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    ConnectionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Permissions = table.Column<int>(type: "INTEGER", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    FailedAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    LastAttemptAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: true),
                    DeliveredAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: true),
                    AnsweredAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SharingInvitations", x => x.Id);
                    // The invitation is removed together with its connection.
                    table.ForeignKey(
                        name: "FK_SharingInvitations_Connections_ConnectionId",
                        column: x => x.ConnectionId,
                        principalTable: "Connections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Tunnels bound to a connection. The bind address and port are required, while
            // DestinationHost and DestinationPort are nullable, so a row can leave the destination
            // unset.
            migrationBuilder.CreateTable(
                name: "SshTunnels",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConnectionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    BindAddress = table.Column<string>(type: "TEXT", nullable: false),
                    BindPort = table.Column<int>(type: "INTEGER", nullable: false),
                    DestinationHost = table.Column<string>(type: "TEXT", nullable: true),
                    DestinationPort = table.Column<int>(type: "INTEGER", nullable: true),
                    AutoReconnect = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtcTicks = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SshTunnels", x => x.Id);
                    // Cascade removes a connection's tunnels when the connection is deleted.
                    table.ForeignKey(
                        name: "FK_SshTunnels_Connections_ConnectionId",
                        column: x => x.ConnectionId,
                        principalTable: "Connections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Leads with Kind, so it serves queries that filter by kind and order or range by
            // time.
            migrationBuilder.CreateIndex(
                name: "IX_ActivityLog_Kind_OccurredAtUtcTicks",
                table: "ActivityLog",
                columns: new[] { "Kind", "OccurredAtUtcTicks" });

            // An index that leads with Kind cannot serve a query filtered only by time, so time
            // alone gets its own index.
            migrationBuilder.CreateIndex(
                name: "IX_ActivityLog_OccurredAtUtcTicks",
                table: "ActivityLog",
                column: "OccurredAtUtcTicks");

            // Category paired with time, for per-category listings ordered by when the entry
            // occurred.
            migrationBuilder.CreateIndex(
                name: "IX_ApplicationLogs_Category_OccurredAtUtcTicks",
                table: "ApplicationLogs",
                columns: new[] { "Category", "OccurredAtUtcTicks" });

            // Serves time-only ranges and ordering, which none of the composite log indexes can
            // serve.
            migrationBuilder.CreateIndex(
                name: "IX_ApplicationLogs_OccurredAtUtcTicks",
                table: "ApplicationLogs",
                column: "OccurredAtUtcTicks");

            // Severity paired with time, for per-severity listings in time order.
            migrationBuilder.CreateIndex(
                name: "IX_ApplicationLogs_Severity_OccurredAtUtcTicks",
                table: "ApplicationLogs",
                columns: new[] { "Severity", "OccurredAtUtcTicks" });

            // Source paired with time. Source is required TEXT, so this index orders by the source
            // string first and then by ticks.
            migrationBuilder.CreateIndex(
                name: "IX_ApplicationLogs_Source_OccurredAtUtcTicks",
                table: "ApplicationLogs",
                columns: new[] { "Source", "OccurredAtUtcTicks" });

            // ConnectionId with LastRefreshedAt serves per-connection scans by refresh time.
            // LastRefreshedAt is TEXT, so its order follows the stored string.
            migrationBuilder.CreateIndex(
                name: "IX_CachedStorageItems_ConnectionId_LastRefreshedAt",
                table: "CachedStorageItems",
                columns: new[] { "ConnectionId", "LastRefreshedAt" });

            // Supports the Connections-to-Workspaces foreign key and lookups of a workspace's
            // connections.
            migrationBuilder.CreateIndex(
                name: "IX_Connections_WorkspaceId",
                table: "Connections",
                column: "WorkspaceId");

            // The unique index that follows leads with DeviceId, so lookups by ConnectionId alone
            // rely on this index.
            migrationBuilder.CreateIndex(
                name: "IX_SharedConnectionAccesses_ConnectionId",
                table: "SharedConnectionAccesses",
                column: "ConnectionId");

            // Unique on the pair, so a second access row for the same device and connection fails
            // on insert.
            migrationBuilder.CreateIndex(
                name: "IX_SharedConnectionAccesses_DeviceId_ConnectionId",
                table: "SharedConnectionAccesses",
                columns: new[] { "DeviceId", "ConnectionId" },
                unique: true);

            // Unique on owner device and remote connection, so a second row with the same pair
            // fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_SharedConnectionReferences_OwnerDeviceId_RemoteConnectionId",
                table: "SharedConnectionReferences",
                columns: new[] { "OwnerDeviceId", "RemoteConnectionId" },
                unique: true);

            // The DeviceId-led unique indexes below do not serve lookups by ConnectionId alone, so
            // this index does.
            migrationBuilder.CreateIndex(
                name: "IX_SharingGrants_ConnectionId",
                table: "SharingGrants",
                column: "ConnectionId");

            // SQLite treats NULLs as distinct in a unique index, so workspace-scoped grants, whose
            // ConnectionId is null, never clash here. The index allows each device only one grant
            // per connection.
            migrationBuilder.CreateIndex(
                name: "IX_SharingGrants_DeviceId_ConnectionId",
                table: "SharingGrants",
                columns: new[] { "DeviceId", "ConnectionId" },
                unique: true);

            // The same rule mirrored: connection-scoped grants have a null WorkspaceId and pass
            // freely, while each device gets at most one grant per workspace.
            migrationBuilder.CreateIndex(
                name: "IX_SharingGrants_DeviceId_WorkspaceId",
                table: "SharingGrants",
                columns: new[] { "DeviceId", "WorkspaceId" },
                unique: true);

            // Serves lookups of a workspace's grants and the WorkspaceId foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_SharingGrants_WorkspaceId",
                table: "SharingGrants",
                column: "WorkspaceId");

            // Serves the ConnectionId foreign key. The unique index that follows leads with
            // DeviceId and cannot.
            migrationBuilder.CreateIndex(
                name: "IX_SharingInvitations_ConnectionId",
                table: "SharingInvitations",
                column: "ConnectionId");

            // One invitation row per device and connection; a second insert for the same pair
            // fails.
            migrationBuilder.CreateIndex(
                name: "IX_SharingInvitations_DeviceId_ConnectionId",
                table: "SharingInvitations",
                columns: new[] { "DeviceId", "ConnectionId" },
                unique: true);

            // Supports the SetNull foreign key: deleting a package must find its snippets to clear
            // their PackageId.
            migrationBuilder.CreateIndex(
                name: "IX_Snippets_PackageId",
                table: "Snippets",
                column: "PackageId");

            // Serves the cascade from Connections and per-connection tunnel lookups.
            migrationBuilder.CreateIndex(
                name: "IX_SshTunnels_ConnectionId",
                table: "SshTunnels",
                column: "ConnectionId");

            // Plain index on ConnectionId; there is no foreign key on this column.
            migrationBuilder.CreateIndex(
                name: "IX_TransferQueueItems_ConnectionId",
                table: "TransferQueueItems",
                column: "ConnectionId");

            // Serves listings filtered by State in creation order. CreatedAt is TEXT, so the order
            // follows the stored string.
            migrationBuilder.CreateIndex(
                name: "IX_TransferQueueItems_State_CreatedAt",
                table: "TransferQueueItems",
                columns: new[] { "State", "CreatedAt" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run with referencing tables ahead of the tables they reference, keeping each
            // principal table until nothing points at it.
            migrationBuilder.DropTable(
                name: "ActivityLog");

            migrationBuilder.DropTable(
                name: "ApplicationLogs");

            migrationBuilder.DropTable(
                name: "CachedStorageItems");

            migrationBuilder.DropTable(
                name: "SharedConnectionAccesses");

            migrationBuilder.DropTable(
                name: "SharedConnectionReferences");

            migrationBuilder.DropTable(
                name: "SharingGrants");

            migrationBuilder.DropTable(
                name: "SharingInvitations");

            // Snippets goes before SnippetPackages, its principal table.
            migrationBuilder.DropTable(
                name: "Snippets");

            migrationBuilder.DropTable(
                name: "SshTunnels");

            migrationBuilder.DropTable(
                name: "UiState");

            // UploadSessions goes before TransferQueueItems, which it references.
            migrationBuilder.DropTable(
                name: "UploadSessions");

            migrationBuilder.DropTable(
                name: "SnippetPackages");

            // Connections goes only after all five tables that reference it are gone.
            migrationBuilder.DropTable(
                name: "Connections");

            migrationBuilder.DropTable(
                name: "TransferQueueItems");

            // Workspaces goes last, because both Connections and SharingGrants reference it.
            migrationBuilder.DropTable(
                name: "Workspaces");
        }
    }
}
