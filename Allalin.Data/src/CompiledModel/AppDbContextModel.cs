/*
 * Builds the single runtime EF Core model for AppDbContext once, in the static constructor, and
 * exposes it through Instance. Initialize works in three passes: it creates all fifteen entity
 * types, then links them with foreign keys, then adds each type's annotations. This order means
 * every foreign key finds both of its entity types already in the model. Depending on an
 * AppContext switch, the static constructor runs Initialize either on the calling thread or on a
 * dedicated thread with a larger stack, and it finalizes the model only afterward.
 */
using System;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Allalin.Data;

#pragma warning disable 219, 612, 618
#nullable disable

namespace Allalin.Data.CompiledModel
{
    /// <summary>
    /// This attribute ties the model to AppDbContext, so EF Core can match it with that context
    /// type.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    public class AppDbContextModel : RuntimeModel
    {
        /// <summary>
        /// This is true only when the AppContext switch named below is present and enabled. A
        /// missing switch counts as off.
        /// </summary>
        private static readonly bool _useOldBehavior31751;

        static AppDbContextModel()
        {
            _useOldBehavior31751 = AppContext.TryGetSwitch("Microsoft.EntityFrameworkCore.Issue31751", out var enabled) && enabled;

            var model = new AppDbContextModel();

            if (_useOldBehavior31751)
            {
                model.Initialize();
            }
            else
            {
                // By default, Initialize runs on a new thread with a stack of 10 * 1024 * 1024
                // bytes (10 MiB). Join blocks the static constructor until that thread finishes,
                // so the model is complete before FinalizeModel runs.
                var thread = new Thread(() => model.Initialize(), 10 * 1024 * 1024);
                thread.Start();
                thread.Join();
            }

            // FinalizeModel is called exactly once, after Initialize. Its result is cast back to
            // AppDbContextModel and stored, and Instance returns that stored object.
            _instance = (AppDbContextModel)model.FinalizeModel();
        }

        /// <summary>
        /// The constructor is private, so only the static constructor creates an instance. The
        /// entityTypeCount of 15 equals the number of Create calls in Initialize.
        /// </summary>
        private AppDbContextModel()
            : base(skipDetectChanges: false, modelId: new Guid("4683a0a2-f172-4dd2-8ca0-c6b8313cd5b3"), entityTypeCount: 15, typeConfigurationCount: 0)
        {
        }

        public static IModel Instance => _instance;
        private static AppDbContextModel _instance;
        
        /// <summary>
        /// The order of steps matters because each CreateForeignKey call takes entity types
        /// returned by the Create calls above. ActivityLogEntry, ApplicationLogEntry,
        /// SharedConnectionReference and UiStateEntry take part in no foreign key here.
        /// </summary>
        private void Initialize()
        {
            var connection = ConnectionEntityType.Create(this);
            var sharedConnectionAccess = SharedConnectionAccessEntityType.Create(this);
            var sharedConnectionReference = SharedConnectionReferenceEntityType.Create(this);
            var sharingGrant = SharingGrantEntityType.Create(this);
            var sharingInvitation = SharingInvitationEntityType.Create(this);
            var snippet = SnippetEntityType.Create(this);
            var package = SnippetPackageEntityType.Create(this);
            var sshTunnel = SshTunnelEntityType.Create(this);
            var transferQueueItem = TransferQueueItemEntityType.Create(this);
            var workspace = WorkspaceEntityType.Create(this);
            var activityLogEntry = ActivityLogEntryEntityType.Create(this);
            var applicationLogEntry = ApplicationLogEntryEntityType.Create(this);
            var cachedStorageItem = CachedStorageItemEntityType.Create(this);
            var uiStateEntry = UiStateEntryEntityType.Create(this);
            var uploadSessionEntry = UploadSessionEntryEntityType.Create(this);

            // Each call adds a foreign key on its first argument that refers to the second.
            // SharingGrant refers to both a connection and a workspace, so it needs two calls.
            ConnectionEntityType.CreateForeignKey1(connection, workspace);
            SharedConnectionAccessEntityType.CreateForeignKey1(sharedConnectionAccess, connection);
            SharingGrantEntityType.CreateForeignKey1(sharingGrant, connection);
            SharingGrantEntityType.CreateForeignKey2(sharingGrant, workspace);
            SharingInvitationEntityType.CreateForeignKey1(sharingInvitation, connection);
            SnippetEntityType.CreateForeignKey1(snippet, package);
            SshTunnelEntityType.CreateForeignKey1(sshTunnel, connection);
            CachedStorageItemEntityType.CreateForeignKey1(cachedStorageItem, connection);
            UploadSessionEntryEntityType.CreateForeignKey1(uploadSessionEntry, transferQueueItem);

            // This pass runs once for each of the fifteen entity types, after all foreign keys are
            // in place.
            ConnectionEntityType.CreateAnnotations(connection);
            SharedConnectionAccessEntityType.CreateAnnotations(sharedConnectionAccess);
            SharedConnectionReferenceEntityType.CreateAnnotations(sharedConnectionReference);
            SharingGrantEntityType.CreateAnnotations(sharingGrant);
            SharingInvitationEntityType.CreateAnnotations(sharingInvitation);
            SnippetEntityType.CreateAnnotations(snippet);
            SnippetPackageEntityType.CreateAnnotations(package);
            SshTunnelEntityType.CreateAnnotations(sshTunnel);
            TransferQueueItemEntityType.CreateAnnotations(transferQueueItem);
            WorkspaceEntityType.CreateAnnotations(workspace);
            ActivityLogEntryEntityType.CreateAnnotations(activityLogEntry);
            ApplicationLogEntryEntityType.CreateAnnotations(applicationLogEntry);
            CachedStorageItemEntityType.CreateAnnotations(cachedStorageItem);
            UiStateEntryEntityType.CreateAnnotations(uiStateEntry);
            UploadSessionEntryEntityType.CreateAnnotations(uploadSessionEntry);

            AddAnnotation("ProductVersion", "10.0.11");
        }
    }
}
