/*
 * Builds the Entity Framework Core runtime metadata for the TransferQueueItem entity. Create
 * registers the entity type on a RuntimeModel with 21 properties, a primary key on Id and two
 * indexes, and returns it. CreateAnnotations then takes that same RuntimeEntityType and attaches
 * the relational annotations that map it to the TransferQueueItems table, so Create has to run
 * first. Each property is bound to both its public property and its auto-property backing field,
 * looked up by reflection with DeclaredOnly. That lookup means the members must be declared on
 * TransferQueueItem itself, not inherited.
 */
using System;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using Microsoft.EntityFrameworkCore.ValueGeneration.Internal;

namespace Allalin.Data.CompiledModel
{
    /// <summary>
    /// Marks the type as Entity Framework Core internal API, whose shape can change between EF Core
    /// releases.
    /// </summary>
    [EntityFrameworkInternal]
    public class TransferQueueItemEntityType
    {
        /// <summary>
        /// A null baseEntityType registers TransferQueueItem with no base entity in the model. The
        /// counts passed to AddEntityType (21 properties, 2 unnamed indexes, 1 key) match the
        /// members added below and should be kept in step with them.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType? baseEntityType = null)
        {
            var runtimeEntityType = model.AddEntityType(
                "Allalin.Core.TransferQueueItem",
                typeof(Allalin.Core.TransferQueueItem),
                baseEntityType,
                sharedClrType: false,
                indexerPropertyInfo: null,
                propertyCount: 21,
                unnamedIndexCount: 2,
                keyCount: 1);

            // Id is the primary key. PropertySaveBehavior.Throw makes SaveChanges throw if Id is
            // modified after the entity has been saved. The sentinel is the value EF Core treats
            // as "not set" for this property.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(System.Guid),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                afterSaveBehavior: Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                sentinel: new System.Guid("00000000-0000-0000-0000-000000000000"));
            // AttemptCount has no value generation, so whatever the entity holds, including zero,
            // is always sent on insert.
            var attemptCount = runtimeEntityType.AddProperty(
                "AttemptCount",
                typeof(int),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("AttemptCount", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<AttemptCount>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: 0);
            // Because BytesTransferred is ValueGenerated.OnAdd with sentinel 0L, an insert that
            // still holds 0 leaves the column out and lets the database default apply. An insert
            // holding 500 sends 500.
            var bytesTransferred = runtimeEntityType.AddProperty(
                "BytesTransferred",
                typeof(long),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("BytesTransferred", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<BytesTransferred>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAdd,
                sentinel: 0L);
            // The relational default value 0L is what schema creation uses for the column default
            // that the OnAdd behavior above relies on.
            bytesTransferred.AddAnnotation("Relational:DefaultValue", 0L);
            // ConnectionId is a required Guid and is the sole column of the first index below.
            var connectionId = runtimeEntityType.AddProperty(
                "ConnectionId",
                typeof(System.Guid),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("ConnectionId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<ConnectionId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: new System.Guid("00000000-0000-0000-0000-000000000000"));
            // CreatedAt is required and not value-generated, so the caller must set it. It is the
            // second column of the State/CreatedAt index.
            var createdAt = runtimeEntityType.AddProperty(
                "CreatedAt",
                typeof(System.DateTimeOffset),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("CreatedAt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<CreatedAt>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: new System.DateTimeOffset(new System.DateTime(1, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Unspecified), new System.TimeSpan(0, 0, 0, 0, 0)));
            // With no nullable: true, DestPath is a required string, so the column does not accept
            // null.
            var destPath = runtimeEntityType.AddProperty(
                "DestPath",
                typeof(string),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("DestPath", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<DestPath>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            // DismissedAt is nullable. A null value is stored as a database null rather than a
            // default DateTimeOffset.
            var dismissedAt = runtimeEntityType.AddProperty(
                "DismissedAt",
                typeof(System.Nullable<System.DateTimeOffset>),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("DismissedAt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<DismissedAt>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // ExpectedRemoteModifiedAt and ExpectedRemoteSize (below) are both optional, so either
            // can be absent independently of the other.
            var expectedRemoteModifiedAt = runtimeEntityType.AddProperty(
                "ExpectedRemoteModifiedAt",
                typeof(System.Nullable<System.DateTimeOffset>),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("ExpectedRemoteModifiedAt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<ExpectedRemoteModifiedAt>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            var expectedRemoteSize = runtimeEntityType.AddProperty(
                "ExpectedRemoteSize",
                typeof(System.Nullable<long>),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("ExpectedRemoteSize", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<ExpectedRemoteSize>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // FailureMessage and FailureReason are both optional. They are stored as separate
            // columns from LastErrorMessage and LastErrorReason.
            var failureMessage = runtimeEntityType.AddProperty(
                "FailureMessage",
                typeof(string),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("FailureMessage", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<FailureMessage>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // FailureReason is a nullable ErrorReason enum, with null kept distinct from every
            // enum value.
            var failureReason = runtimeEntityType.AddProperty(
                "FailureReason",
                typeof(System.Nullable<Allalin.Core.ErrorReason>),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("FailureReason", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<FailureReason>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // FollowUpConnectionId and FollowUpDestPath are independent nullable columns. Nothing
            // here requires them to be set together.
            var followUpConnectionId = runtimeEntityType.AddProperty(
                "FollowUpConnectionId",
                typeof(System.Nullable<System.Guid>),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("FollowUpConnectionId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<FollowUpConnectionId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            var followUpDestPath = runtimeEntityType.AddProperty(
                "FollowUpDestPath",
                typeof(string),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("FollowUpDestPath", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<FollowUpDestPath>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // LastErrorMessage and LastErrorReason are optional columns of the same types as the
            // Failure pair above.
            var lastErrorMessage = runtimeEntityType.AddProperty(
                "LastErrorMessage",
                typeof(string),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("LastErrorMessage", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<LastErrorMessage>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            var lastErrorReason = runtimeEntityType.AddProperty(
                "LastErrorReason",
                typeof(System.Nullable<Allalin.Core.ErrorReason>),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("LastErrorReason", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<LastErrorReason>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // NextAttemptAt is optional. It is nullable DateTimeOffset like the other optional
            // timestamps.
            var nextAttemptAt = runtimeEntityType.AddProperty(
                "NextAttemptAt",
                typeof(System.Nullable<System.DateTimeOffset>),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("NextAttemptAt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<NextAttemptAt>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // Operation is a nullable TransferOperation enum, so an item can be stored with no
            // operation recorded.
            var operation = runtimeEntityType.AddProperty(
                "Operation",
                typeof(System.Nullable<Allalin.Core.TransferOperation>),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("Operation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<Operation>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // SourcePath, like DestPath, is a required string.
            var sourcePath = runtimeEntityType.AddProperty(
                "SourcePath",
                typeof(string),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("SourcePath", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<SourcePath>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            // As a concurrency token, State's original value is added to the WHERE clause of every
            // UPDATE and DELETE for this entity. If two contexts load an item with the same State
            // and the first saves a new State, the second's UPDATE matches zero rows and
            // SaveChanges throws DbUpdateConcurrencyException.
            var state = runtimeEntityType.AddProperty(
                "State",
                typeof(Allalin.Core.TransferState),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("State", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<State>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                concurrencyToken: true);
            // The sentinel is given as the stored value 0 and converted to TransferState through
            // the property's type mapping, rather than being named as an enum member.
            state.SetSentinelFromProviderValue(0);
            // TotalBytes is nullable, unlike BytesTransferred, so a total can be stored as
            // unknown.
            var totalBytes = runtimeEntityType.AddProperty(
                "TotalBytes",
                typeof(System.Nullable<long>),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("TotalBytes", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<TotalBytes>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // UpdatedAt is required and not value-generated, and it is not a concurrency token.
            // Changing it alone does not guard against conflicting writes.
            var updatedAt = runtimeEntityType.AddProperty(
                "UpdatedAt",
                typeof(System.DateTimeOffset),
                propertyInfo: typeof(Allalin.Core.TransferQueueItem).GetProperty("UpdatedAt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(Allalin.Core.TransferQueueItem).GetField("<UpdatedAt>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: new System.DateTimeOffset(new System.DateTime(1, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Unspecified), new System.TimeSpan(0, 0, 0, 0, 0)));

            // The key holds only Id, and SetPrimaryKey on the next line makes it the entity's
            // primary key.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            // The first unnamed index covers ConnectionId alone. AddIndex without a unique flag
            // leaves it non-unique, so many items may share a connection.
            var index = runtimeEntityType.AddIndex(
                new[] { connectionId });

            // The column order of this composite index is State, then CreatedAt. It serves lookups
            // by State, or by State with CreatedAt ordering or ranges, but not lookups by
            // CreatedAt alone.
            var index0 = runtimeEntityType.AddIndex(
                new[] { state, createdAt });

            // The returned entity type is the one CreateAnnotations expects to receive.
            return runtimeEntityType;
        }

        /// <summary>
        /// Adds relational mapping annotations to the entity type that Create returned. Call it
        /// only after Create has run.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // The null function name, SQL query, view name and view schema annotations mean the
            // entity is mapped to neither a table-valued function, a raw SQL query nor a view.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            // A null schema leaves the table in the database provider's default schema.
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Maps the entity to the TransferQueueItems table, which all of the properties above
            // are columns of.
            runtimeEntityType.AddAnnotation("Relational:TableName", "TransferQueueItems");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
