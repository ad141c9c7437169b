/*
 * Describes the ActivityLogEntry entity to Entity Framework Core's runtime model. Create registers
 * eight properties, each bound to a public property of the class and its auto-property backing
 * field, then makes Id the primary key and adds two indexes. CreateAnnotations is called later by
 * AppDbContextModel.Initialize, after every entity type and foreign key exists, and maps the
 * entity to the ActivityLog table. AppDbContextModel creates no foreign key for this entity.
 */
using System;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Storage;

namespace Allalin.Data.CompiledModel
{
    [EntityFrameworkInternal]
    public class ActivityLogEntryEntityType
    {
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            // The counts passed here equal what the method adds below: eight AddProperty calls,
            // two AddIndex calls and one AddKey. Adding or removing members means changing these
            // numbers to match.
            var runtimeEntityType = model.AddEntityType(
                "Allalin.Data.ActivityLogEntry",
                typeof(ActivityLogEntry),
                baseEntityType,
                propertyCount: 8,
                complexPropertyCount: 0,
                navigationCount: 0,
                unnamedIndexCount: 2,
                namedIndexCount: 0,
                keyCount: 1);

            // Id becomes the primary key. PropertySaveBehavior.Throw makes EF Core throw if the Id
            // of a saved entity is changed. EF Core treats the all-zero Guid sentinel as "no key
            // assigned yet".
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                propertyInfo: typeof(ActivityLogEntry).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(ActivityLogEntry).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                afterSaveBehavior: PropertySaveBehavior.Throw,
                sentinel: new Guid("00000000-0000-0000-0000-000000000000"));

            // The type is a nullable Guid, so an entry can exist without a connection. No foreign
            // key is declared for it, so the database does not check it against any connection
            // row.
            var connectionId = runtimeEntityType.AddProperty(
                "ConnectionId",
                typeof(Guid?),
                propertyInfo: typeof(ActivityLogEntry).GetProperty("ConnectionId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(ActivityLogEntry).GetField("<ConnectionId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);

            var connectionLabel = runtimeEntityType.AddProperty(
                "ConnectionLabel",
                typeof(string),
                propertyInfo: typeof(ActivityLogEntry).GetProperty("ConnectionLabel", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(ActivityLogEntry).GetField("<ConnectionLabel>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);

            var kind = runtimeEntityType.AddProperty(
                "Kind",
                typeof(ActivityKind),
                propertyInfo: typeof(ActivityLogEntry).GetProperty("Kind", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(ActivityLogEntry).GetField("<Kind>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            // The sentinel is given as the stored provider value 0 and converted to an
            // ActivityKind, so a Kind left at its zero value counts as unset.
            kind.SetSentinelFromProviderValue(0);

            // Message is the only string property added without nullable: true, so it is required,
            // unlike ConnectionLabel and Subject.
            var message = runtimeEntityType.AddProperty(
                "Message",
                typeof(string),
                propertyInfo: typeof(ActivityLogEntry).GetProperty("Message", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(ActivityLogEntry).GetField("<Message>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));

            // The time is held as a long tick count rather than a date type. A value of 0L is the
            // sentinel that marks it as unset.
            var occurredAtUtcTicks = runtimeEntityType.AddProperty(
                "OccurredAtUtcTicks",
                typeof(long),
                propertyInfo: typeof(ActivityLogEntry).GetProperty("OccurredAtUtcTicks", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(ActivityLogEntry).GetField("<OccurredAtUtcTicks>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: 0L);

            var outcome = runtimeEntityType.AddProperty(
                "Outcome",
                typeof(ActivityOutcome),
                propertyInfo: typeof(ActivityLogEntry).GetProperty("Outcome", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(ActivityLogEntry).GetField("<Outcome>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            // Outcome uses the same provider-value sentinel of 0 as Kind.
            outcome.SetSentinelFromProviderValue(0);

            var subject = runtimeEntityType.AddProperty(
                "Subject",
                typeof(string),
                propertyInfo: typeof(ActivityLogEntry).GetProperty("Subject", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(ActivityLogEntry).GetField("<Subject>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);

            // The key has a single column, Id. SetPrimaryKey must follow AddKey because it takes
            // the key object that AddKey returns.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            // This index on the timestamp alone serves ordering and range queries by time across
            // all kinds.
            var index0 = runtimeEntityType.AddIndex(
                new[] { occurredAtUtcTicks });

            // In this composite index Kind comes first, so a query filtering on one Kind can read
            // that kind's entries already ordered by OccurredAtUtcTicks. index0 is still needed
            // for time queries that do not filter on Kind.
            var index1 = runtimeEntityType.AddIndex(
                new[] { kind, occurredAtUtcTicks });

            return runtimeEntityType;
        }

        /// <summary>
        /// This is kept separate from Create so the caller can add annotations after all entity
        /// types and foreign keys exist. The null values record that the entity has no function,
        /// schema, SQL query or view mapping, which leaves only the ActivityLog table.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "ActivityLog");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
