/*
 * Describes how the SharedConnectionAccess entity maps to the database, as Entity Framework Core
 * runtime metadata. Create registers the type with five non-null scalar properties, a primary key
 * on Id, a plain index on ConnectionId and a unique index on DeviceId plus ConnectionId.
 * CreateForeignKey1 links ConnectionId to the Id key of a principal entity, with cascading delete.
 * It must run after Create on this type and after the principal's own key exists, because it looks
 * both up by name. CreateAnnotations then maps the type to the SharedConnectionAccesses table and
 * calls the Customize hook.
 */
using System;
using System.Collections.Immutable;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using Allalin.Core;

#pragma warning disable 219, 612, 618
#nullable disable

namespace Allalin.Data.CompiledModel
{
    [EntityFrameworkInternal]
    public partial class SharedConnectionAccessEntityType
    {
        /// <summary>
        /// Builds this entity's metadata inside the given model and returns it, so the caller can
        /// pass it on to CreateForeignKey1 and CreateAnnotations.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            // The counts here match the members added below: five properties, one foreign key, two
            // unnamed indexes and one key. Keep them in step when a property, index or key is
            // added or removed.
            var runtimeEntityType = model.AddEntityType(
                "Allalin.Core.SharedConnectionAccess",
                typeof(SharedConnectionAccess),
                baseEntityType,
                sharedClrType: false,
                indexerPropertyInfo: null,
                propertyCount: 5,
                complexPropertyCount: 0,
                foreignKeyCount: 1,
                unnamedIndexCount: 2,
                namedIndexCount: 0,
                keyCount: 1);

            // ValueGenerated.Never means the application must set Id itself. The Throw after-save
            // behavior makes any change to Id on an already saved entity fail instead of being
            // written.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                propertyInfo: typeof(SharedConnectionAccess).GetProperty("Id", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public),
                fieldInfo: typeof(SharedConnectionAccess).GetField("<Id>k__BackingField", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic),
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                sentinel: new Guid("00000000-0000-0000-0000-000000000000"),
                nullable: false,
                concurrencyToken: false);

            // ConnectionId is the dependent side of the foreign key built in CreateForeignKey1.
            // Unlike Id, it can be changed and saved again after the first insert.
            var connectionId = runtimeEntityType.AddProperty(
                "ConnectionId",
                typeof(Guid),
                propertyInfo: typeof(SharedConnectionAccess).GetProperty("ConnectionId", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public),
                fieldInfo: typeof(SharedConnectionAccess).GetField("<ConnectionId>k__BackingField", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic),
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                sentinel: new Guid("00000000-0000-0000-0000-000000000000"),
                nullable: false,
                concurrencyToken: false);

            var deviceId = runtimeEntityType.AddProperty(
                "DeviceId",
                typeof(Guid),
                propertyInfo: typeof(SharedConnectionAccess).GetProperty("DeviceId", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public),
                fieldInfo: typeof(SharedConnectionAccess).GetField("<DeviceId>k__BackingField", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic),
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                sentinel: new Guid("00000000-0000-0000-0000-000000000000"),
                nullable: false,
                concurrencyToken: false);

            // The two tick properties are plain non-nullable longs with no conversion, so the
            // database stores whatever number the entity holds.
            runtimeEntityType.AddProperty(
                "DevicePairedAtUtcTicks",
                typeof(long),
                propertyInfo: typeof(SharedConnectionAccess).GetProperty("DevicePairedAtUtcTicks", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public),
                fieldInfo: typeof(SharedConnectionAccess).GetField("<DevicePairedAtUtcTicks>k__BackingField", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic),
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                sentinel: 0L);

            runtimeEntityType.AddProperty(
                "LastAccessedAtUtcTicks",
                typeof(long),
                propertyInfo: typeof(SharedConnectionAccess).GetProperty("LastAccessedAtUtcTicks", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public),
                fieldInfo: typeof(SharedConnectionAccess).GetField("<LastAccessedAtUtcTicks>k__BackingField", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic),
                valueGenerated: ValueGenerated.Never,
                beforeSaveBehavior: PropertySaveBehavior.Save,
                afterSaveBehavior: PropertySaveBehavior.Save,
                sentinel: 0L);

            // Id alone identifies a row, so it is the only key and the target of SetPrimaryKey.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            // An index on ConnectionId alone serves lookups by connection, including the cascade
            // on delete. The composite index below leads with DeviceId, so it cannot serve lookups
            // by connection alone.
            var index = runtimeEntityType.AddIndex(
                new[] { connectionId });

            // The unique index allows at most one row per device and connection pair. For example,
            // a second row with the same DeviceId and ConnectionId as an existing one is rejected
            // by the database.
            var index0 = runtimeEntityType.AddIndex(
                new[] { deviceId, connectionId },
                unique: true);

            return runtimeEntityType;
        }

        /// <summary>
        /// Needs Create to have run on the declaring type and the principal to have a key on
        /// exactly its Id property. The null-forgiving lookups assume both are found.
        /// </summary>
        public static RuntimeForeignKey CreateForeignKey1(RuntimeEntityType declaringEntityType, RuntimeEntityType principalEntityType)
        {
            // With Cascade, deleting a principal row also deletes every access row that points to
            // it. With required set, ConnectionId must always refer to an existing principal.
            var runtimeForeignKey = declaringEntityType.AddForeignKey(new[] { declaringEntityType.FindProperty("ConnectionId")! },
                principalEntityType.FindKey(new[] { principalEntityType.FindProperty("Id")! })!,
                principalEntityType,
                deleteBehavior: DeleteBehavior.Cascade,
                required: true);

            return runtimeForeignKey;
        }

        /// <summary>
        /// Called after Create, since it adds annotations to the finished entity type.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // The null function, schema, SQL query, view and view schema mean the entity maps only
            // to the table named below, in the default schema.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "SharedConnectionAccesses");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);

            // Runs last, so any custom code sees the complete entity with its annotations in
            // place.
            Customize(runtimeEntityType);
        }

        /// <summary>
        /// If no other part of this partial class implements Customize, the call above does
        /// nothing.
        /// </summary>
        static partial void Customize(RuntimeEntityType runtimeEntityType);
    }
}
