#pragma warning disable 219, 612, 618
#nullable disable

namespace Allalin.Data.CompiledModel
{
    /// <summary>
    /// The attribute marks the class as part of Entity Framework Core's internal surface rather
    /// than an API for application code.
    /// </summary>
    [global::Microsoft.EntityFrameworkCore.Infrastructure.EntityFrameworkInternal]
    public class CachedStorageItemEntityType
    {
        /// <summary>
        /// Builds the entity type and its properties, key and index, and returns it so that the
        /// foreign key and annotations can be attached to the same instance. A null baseEntityType
        /// registers the entity with no base type.
        /// </summary>
        public static global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType baseEntityType = null)
        {
            // The counts size the entity's member collections ahead of time, so they have to agree
            // with what this class adds. That means 14 AddProperty calls, one key, one unnamed
            // index and the one foreign key in CreateForeignKey1. Add or remove a property and
            // propertyCount must change too.
            var runtimeEntityType = model.AddEntityType(
                "Allalin.Data.CachedStorageItem",
                typeof(global::Allalin.Data.CachedStorageItem),
                baseEntityType,
                sharedClrType: false,
                indexerPropertyInfo: null,
                propertyBag: false,
                derivedTypesCount: 0,
                propertyCount: 14,
                foreignKeyCount: 1,
                unnamedIndexCount: 1,
                namedIndexCount: 0,
                keyCount: 1,
                complexPropertyCount: 0);

            // ConnectionId is kept in a variable because the primary key and the index both reuse
            // it. Throw after save means that changing it on a row that is already stored raises
            // an error instead of rewriting part of the key. The reflection lookups use the
            // compiler's auto-property backing-field name, so renaming the property or giving it
            // an explicit backing field makes GetField return null.
            var connectionId = runtimeEntityType.AddProperty(
                "ConnectionId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("ConnectionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<ConnectionId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                nullable: false,
                sentinel: new global::System.Guid("00000000-0000-0000-0000-000000000000"));
            // Path is the second part of the key, so it also rejects changes after save. It is a
            // non-nullable string and sets no sentinel.
            var path = runtimeEntityType.AddProperty(
                "Path",
                typeof(string),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<Path>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                nullable: false);
            // Save after save, unlike the two key columns, lets IsFolder be updated on a row that
            // already exists. Its sentinel is false, the default bool.
            runtimeEntityType.AddProperty(
                "IsFolder",
                typeof(bool),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("IsFolder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<IsFolder>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                nullable: false,
                sentinel: false);
            // LastRefreshedAt is kept in a variable for the index below. Its sentinel is
            // default(DateTimeOffset): year 1, midnight, zero offset. It is not nullable, so the
            // column always holds a timestamp.
            var lastRefreshedAt = runtimeEntityType.AddProperty(
                "LastRefreshedAt",
                typeof(global::System.DateTimeOffset),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("LastRefreshedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<LastRefreshedAt>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                sentinel: new global::System.DateTimeOffset(new global::System.DateTime(1, 1, 1, 0, 0, 0, 0, global::System.DateTimeKind.Unspecified), new global::System.TimeSpan(0L)));
            // Both this property and ModifiedAt are nullable DateTimeOffset values, so a row can
            // be stored without them.
            runtimeEntityType.AddProperty(
                "LastSyncedAt",
                typeof(global::System.Nullable<global::System.DateTimeOffset>),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("LastSyncedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<LastSyncedAt>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                nullable: true);
            runtimeEntityType.AddProperty(
                "ModifiedAt",
                typeof(global::System.Nullable<global::System.DateTimeOffset>),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("ModifiedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<ModifiedAt>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                nullable: true);
            // Name is a required string. Unlike Path, it is not part of the key and can change
            // after save.
            runtimeEntityType.AddProperty(
                "Name",
                typeof(string),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<Name>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                nullable: false);
            // Size is a nullable long, so a row may have no size at all rather than a size of
            // zero.
            runtimeEntityType.AddProperty(
                "Size",
                typeof(global::System.Nullable<long>),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("Size", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<Size>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                nullable: true);
            // This property and the other Synced properties after it are all nullable. A row can
            // therefore be stored before any of those values are filled in.
            runtimeEntityType.AddProperty(
                "SyncedContentHash",
                typeof(string),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("SyncedContentHash", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<SyncedContentHash>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                nullable: true);
            runtimeEntityType.AddProperty(
                "SyncedHashAlgorithm",
                typeof(string),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("SyncedHashAlgorithm", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<SyncedHashAlgorithm>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                nullable: true);
            runtimeEntityType.AddProperty(
                "SyncedModifiedAt",
                typeof(global::System.Nullable<global::System.DateTimeOffset>),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("SyncedModifiedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<SyncedModifiedAt>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                nullable: true);
            // SyncedRemoteTag is a nullable string, like SyncedContentHash and SyncedHashAlgorithm
            // above it.
            runtimeEntityType.AddProperty(
                "SyncedRemoteTag",
                typeof(string),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("SyncedRemoteTag", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<SyncedRemoteTag>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                nullable: true);
            runtimeEntityType.AddProperty(
                "SyncedRemoteTimeVerifiedAt",
                typeof(global::System.Nullable<global::System.DateTimeOffset>),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("SyncedRemoteTimeVerifiedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<SyncedRemoteTimeVerifiedAt>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                nullable: true);
            // SyncedSize mirrors Size as a nullable long. It is the last of the fourteen
            // properties that propertyCount allows for.
            runtimeEntityType.AddProperty(
                "SyncedSize",
                typeof(global::System.Nullable<long>),
                propertyInfo: typeof(global::Allalin.Data.CachedStorageItem).GetProperty("SyncedSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(global::Allalin.Data.CachedStorageItem).GetField("<SyncedSize>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                nullable: true);

            // The order of the key is ConnectionId first, then Path. Each path can appear at most
            // once per connection. For example, connection A and connection B may both hold
            // "/docs/a.txt", but a second "/docs/a.txt" under A would break the key.
            var key = runtimeEntityType.AddKey(
                new[] { connectionId, path });
            runtimeEntityType.SetPrimaryKey(key);

            // Putting ConnectionId first lets the index narrow rows to one connection, then order
            // or range-filter them by LastRefreshedAt. Passing name null makes it the single
            // unnamed index that unnamedIndexCount expects.
            runtimeEntityType.AddIndex(
                new[] { connectionId, lastRefreshedAt },
                name: null,
                unique: false);

            // The caller receives the fully populated entity type, which it passes on to
            // CreateForeignKey1 and CreateAnnotations.
            return runtimeEntityType;
        }

        /// <summary>
        /// Links the dependent entity type to its principal through ConnectionId. Both arguments
        /// must already hold their properties: the dependent needs ConnectionId, and the principal
        /// needs Id plus a key defined on Id alone.
        /// </summary>
        public static global::Microsoft.EntityFrameworkCore.Metadata.RuntimeForeignKey CreateForeignKey1(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType declaringEntityType, global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType principalEntityType)
        {
            // Required with Cascade means every item must point at an existing principal row, and
            // deleting that row deletes its items. Non-unique allows many items per principal.
            // requiredDependent false means a principal may have no items, and ownership false
            // keeps the items a separate entity.
            var runtimeForeignKey = declaringEntityType.AddForeignKey(
                new[] { declaringEntityType.FindProperty("ConnectionId")! },
                principalEntityType.FindKey(new[] { principalEntityType.FindProperty("Id")! })!,
                principalEntityType,
                deleteBehavior: global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade,
                unique: false,
                required: true,
                requiredDependent: false,
                ownership: false);

            // The returned foreign key is the single one that foreignKeyCount in Create allows
            // for.
            return runtimeForeignKey;
        }

        /// <summary>
        /// Attaches the relational mapping annotations to the entity type built by Create.
        /// </summary>
        public static void CreateAnnotations(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            // The null values for the function, schema, SQL query and view annotations mean that
            // none of these mappings apply. The entity is read from and written to a plain table.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Queries and saves for this entity target the CachedStorageItems table, with no
            // schema named.
            runtimeEntityType.AddAnnotation("Relational:TableName", "CachedStorageItems");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            // A null view schema goes with the null view name, so no view mapping is set up.
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
