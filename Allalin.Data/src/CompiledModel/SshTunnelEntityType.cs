/*
 * Builds Entity Framework Core runtime metadata for the SshTunnel entity, mapped to the SshTunnels
 * table. Create registers the entity type with its eleven properties, its primary key on Id and an
 * index on ConnectionId. CreateForeignKey1 then links ConnectionId to another entity type's Id
 * key, looking both properties up by name, so it relies on Create having already run for both
 * types. CreateAnnotations adds the table mapping and ends with the Customize hook.
 */
using System;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Allalin.Core;

#pragma warning disable 219, 612, 618
#nullable enable

namespace Allalin.Data.CompiledModel
{
    [EntityFrameworkInternal]
    public partial class SshTunnelEntityType
    {
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType? baseEntityType = null)
        {
            // The counts passed here are kept in step with what follows: eleven AddProperty calls,
            // one AddKey, one AddIndex and the one foreign key added in CreateForeignKey1. Adding
            // or removing a member means updating the matching count as well.
            var runtimeEntityType = model.AddEntityType(
                "Allalin.Core.SshTunnel",
                typeof(SshTunnel),
                baseEntityType,
                propertyCount: 11,
                navigationCount: 0,
                skipNavigationCount: 0,
                foreignKeyCount: 1,
                unnamedIndexCount: 1,
                keyCount: 1);

            // Throw as the after-save behavior makes EF reject any change to Id once the row is
            // saved. The empty-Guid sentinel marks a key that has not been set yet.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(Guid),
                propertyInfo: typeof(SshTunnel).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SshTunnel).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                afterSaveBehavior: PropertySaveBehavior.Throw,
                sentinel: new Guid("00000000-0000-0000-0000-000000000000"));

            // Each property is given both its public property and its auto-property backing field,
            // so EF can read and write values through the field rather than the setter.
            var AutoReconnect = runtimeEntityType.AddProperty(
                "AutoReconnect",
                typeof(bool),
                propertyInfo: typeof(SshTunnel).GetProperty("AutoReconnect", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SshTunnel).GetField("<AutoReconnect>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: false);

            // Not marked nullable, so EF treats BindAddress as required, unlike DestinationHost
            // below.
            var BindAddress = runtimeEntityType.AddProperty(
                "BindAddress",
                typeof(string),
                propertyInfo: typeof(SshTunnel).GetProperty("BindAddress", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SshTunnel).GetField("<BindAddress>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: null);

            var BindPort = runtimeEntityType.AddProperty(
                "BindPort",
                typeof(int),
                propertyInfo: typeof(SshTunnel).GetProperty("BindPort", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SshTunnel).GetField("<BindPort>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: 0);

            // Holds the foreign key value that CreateForeignKey1 wires to the principal's Id. The
            // empty-Guid sentinel means no connection has been assigned yet.
            var ConnectionId = runtimeEntityType.AddProperty(
                "ConnectionId",
                typeof(Guid),
                propertyInfo: typeof(SshTunnel).GetProperty("ConnectionId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SshTunnel).GetField("<ConnectionId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: new Guid("00000000-0000-0000-0000-000000000000"));

            // Timestamps are held as raw tick counts in a long. A value of 0 is the sentinel for
            // unset.
            var CreatedAtUtcTicks = runtimeEntityType.AddProperty(
                "CreatedAtUtcTicks",
                typeof(long),
                propertyInfo: typeof(SshTunnel).GetProperty("CreatedAtUtcTicks", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SshTunnel).GetField("<CreatedAtUtcTicks>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: 0L);

            // DestinationHost and DestinationPort are both nullable, so a tunnel row may omit a
            // destination entirely.
            var DestinationHost = runtimeEntityType.AddProperty(
                "DestinationHost",
                typeof(string),
                propertyInfo: typeof(SshTunnel).GetProperty("DestinationHost", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SshTunnel).GetField("<DestinationHost>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true,
                sentinel: null);

            var DestinationPort = runtimeEntityType.AddProperty(
                "DestinationPort",
                typeof(int?),
                propertyInfo: typeof(SshTunnel).GetProperty("DestinationPort", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SshTunnel).GetField("<DestinationPort>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true,
                sentinel: null);

            var Kind = runtimeEntityType.AddProperty(
                "Kind",
                typeof(SshTunnelKind),
                propertyInfo: typeof(SshTunnel).GetProperty("Kind", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SshTunnel).GetField("<Kind>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: null);
            // The enum's sentinel is defined by its store value rather than a CLR value: a
            // provider value of 0, converted back to SshTunnelKind, counts as unset.
            Kind.SetSentinelFromProviderValue(0);

            var Name = runtimeEntityType.AddProperty(
                "Name",
                typeof(string),
                propertyInfo: typeof(SshTunnel).GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SshTunnel).GetField("<Name>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: null);

            var UpdatedAtUtcTicks = runtimeEntityType.AddProperty(
                "UpdatedAtUtcTicks",
                typeof(long),
                propertyInfo: typeof(SshTunnel).GetProperty("UpdatedAtUtcTicks", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(SshTunnel).GetField("<UpdatedAtUtcTicks>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: 0L);

            // The key is built from Id alone. SetPrimaryKey must come after AddKey, since it takes
            // the key object that AddKey returns.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);
            // Indexes ConnectionId, the column the foreign key below filters on, so lookups of a
            // connection's tunnels can use it.
            runtimeEntityType.AddIndex(
                new[] { ConnectionId });

            return runtimeEntityType;
        }

        public static RuntimeForeignKey CreateForeignKey1(RuntimeEntityType declaringEntityType, RuntimeEntityType principalEntityType)
        {
            // Both lookups use the null-forgiving operator, so they assume ConnectionId exists on
            // this type and Id on the principal. Cascade means deleting the principal also deletes
            // its tunnels. Required means every tunnel must reference one.
            var runtimeForeignKey = declaringEntityType.AddForeignKey(new[] { declaringEntityType.FindProperty("ConnectionId")! },
                principalEntityType.FindKey(new[] { principalEntityType.FindProperty("Id")! })!,
                principalEntityType,
                deleteBehavior: DeleteBehavior.Cascade,
                required: true);

            return runtimeForeignKey;
        }

        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // Null function, SQL query and view annotations leave the entity mapped only to the
            // table named below. A null schema leaves it in the provider's default schema.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "SshTunnels");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);

            // Runs last, so any custom annotations can override the ones set above.
            Customize(runtimeEntityType);
        }

        /// <summary>
        /// A partial method with no body; if no implementation is supplied, the language drops the
        /// call in CreateAnnotations.
        /// </summary>
        static partial void Customize(RuntimeEntityType runtimeEntityType);
    }
}
