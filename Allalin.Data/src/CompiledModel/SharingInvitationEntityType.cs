/*
 * Describes how the SharingInvitation class maps to EF Core runtime metadata and to the
 * SharingInvitations table. Create registers twelve scalar properties, a primary key on Id and two
 * indexes on one entity type. CreateForeignKey1 then links that type's ConnectionId to the Id key
 * of a principal entity type, with cascade delete. CreateAnnotations sets the relational mapping.
 * CreateForeignKey1 finds ConnectionId by name, so Create must run on the declaring type before
 * it, and the principal type must already have its Id key.
 */
#pragma warning disable 219, 612, 618
#nullable disable

namespace Allalin.Data.CompiledModel
{
    /// <summary>
    /// The EF Core analyzer warns when this attribute's APIs are used outside EF Core internals.
    /// </summary>
    [global::Microsoft.EntityFrameworkCore.Infrastructure.EntityFrameworkInternalAttribute]
    public class SharingInvitationEntityType
    {
        /// <summary>
        /// Pass baseEntityType as null for a type with no base entity type. The AddEntityType
        /// counts below presize collections, so they must match what is added here and in
        /// CreateForeignKey1.
        /// </summary>
        public static global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType baseEntityType = null)
        {
            // Twelve AddProperty calls follow, matching propertyCount. The one foreign key comes
            // from CreateForeignKey1. navigationCount is 0, so ConnectionId links to its principal
            // without any navigation property on either side.
            var runtimeEntityType = model.AddEntityType(
                "Allalin.Core.SharingInvitation",
                typeof(global::Allalin.Core.SharingInvitation),
                baseEntityType,
                derivedTypesCount: 0,
                propertyCount: 12,
                navigationCount: 0,
                complexPropertyCount: 0,
                foreignKeyCount: 1,
                unnamedIndexCount: 2,
                keyCount: 1);

            // EF reads and writes through the auto-property backing field, so setters are not
            // needed. Save writes a supplied key on insert. Throw makes changing the key of an
            // already-saved entity raise an exception. The sentinel is the value EF treats as "not
            // set".
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::Allalin.Core.SharingInvitation).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SharingInvitation).GetField("<Id>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                beforeSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Save,
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                sentinel: new global::System.Guid("00000000-0000-0000-0000-000000000000"));

            // Nullable properties like this one allow a null column, unlike the non-nullable long
            // ticks properties such as CreatedAtUtcTicks.
            var answeredAtUtcTicks = runtimeEntityType.AddProperty(
                "AnsweredAtUtcTicks",
                typeof(long?),
                propertyInfo: typeof(global::Allalin.Core.SharingInvitation).GetProperty("AnsweredAtUtcTicks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SharingInvitation).GetField("<AnsweredAtUtcTicks>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // ConnectionId is a non-nullable Guid. It is both the foreign key column in
            // CreateForeignKey1 and the column of both indexes below.
            var connectionId = runtimeEntityType.AddProperty(
                "ConnectionId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::Allalin.Core.SharingInvitation).GetProperty("ConnectionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SharingInvitation).GetField("<ConnectionId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                sentinel: new global::System.Guid("00000000-0000-0000-0000-000000000000"));

            // A non-nullable long with sentinel 0L, so a value of 0 counts as unset when EF checks
            // for a default.
            var createdAtUtcTicks = runtimeEntityType.AddProperty(
                "CreatedAtUtcTicks",
                typeof(long),
                propertyInfo: typeof(global::Allalin.Core.SharingInvitation).GetProperty("CreatedAtUtcTicks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SharingInvitation).GetField("<CreatedAtUtcTicks>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                sentinel: 0L);

            // Nullable like AnsweredAtUtcTicks, so no sentinel is set.
            var deliveredAtUtcTicks = runtimeEntityType.AddProperty(
                "DeliveredAtUtcTicks",
                typeof(long?),
                propertyInfo: typeof(global::Allalin.Core.SharingInvitation).GetProperty("DeliveredAtUtcTicks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SharingInvitation).GetField("<DeliveredAtUtcTicks>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // DeviceId leads the unique composite index below.
            var deviceId = runtimeEntityType.AddProperty(
                "DeviceId",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::Allalin.Core.SharingInvitation).GetProperty("DeviceId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SharingInvitation).GetField("<DeviceId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                sentinel: new global::System.Guid("00000000-0000-0000-0000-000000000000"));

            var devicePairedAtUtcTicks = runtimeEntityType.AddProperty(
                "DevicePairedAtUtcTicks",
                typeof(long),
                propertyInfo: typeof(global::Allalin.Core.SharingInvitation).GetProperty("DevicePairedAtUtcTicks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SharingInvitation).GetField("<DevicePairedAtUtcTicks>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                sentinel: 0L);

            // A plain int counter whose sentinel is 0.
            var failedAttempts = runtimeEntityType.AddProperty(
                "FailedAttempts",
                typeof(int),
                propertyInfo: typeof(global::Allalin.Core.SharingInvitation).GetProperty("FailedAttempts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SharingInvitation).GetField("<FailedAttempts>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                sentinel: 0);

            var lastAttemptAtUtcTicks = runtimeEntityType.AddProperty(
                "LastAttemptAtUtcTicks",
                typeof(long?),
                propertyInfo: typeof(global::Allalin.Core.SharingInvitation).GetProperty("LastAttemptAtUtcTicks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SharingInvitation).GetField("<LastAttemptAtUtcTicks>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                nullable: true);

            // Enum properties take no sentinel argument here. The next line sets one instead.
            var permissions = runtimeEntityType.AddProperty(
                "Permissions",
                typeof(global::Allalin.Core.SharingPermissions),
                propertyInfo: typeof(global::Allalin.Core.SharingInvitation).GetProperty("Permissions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SharingInvitation).GetField("<Permissions>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly));
            // The sentinel is given as provider value 0 and converted back through the property's
            // value converter. The enum member stored as 0 therefore counts as unset.
            permissions.SetSentinelFromProviderValue(0);

            // Stored like Permissions, with its sentinel set from provider value 0 on the next
            // line.
            var state = runtimeEntityType.AddProperty(
                "State",
                typeof(global::Allalin.Core.SharingInvitationState),
                propertyInfo: typeof(global::Allalin.Core.SharingInvitation).GetProperty("State", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SharingInvitation).GetField("<State>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly));
            // Converting provider 0 back yields the State enum member that stores as 0, and that
            // member becomes the sentinel.
            state.SetSentinelFromProviderValue(0);

            // A non-nullable long with sentinel 0L, like CreatedAtUtcTicks and
            // DevicePairedAtUtcTicks.
            var updatedAtUtcTicks = runtimeEntityType.AddProperty(
                "UpdatedAtUtcTicks",
                typeof(long),
                propertyInfo: typeof(global::Allalin.Core.SharingInvitation).GetProperty("UpdatedAtUtcTicks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SharingInvitation).GetField("<UpdatedAtUtcTicks>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                sentinel: 0L);

            // The primary key is Id alone, the only key counted by keyCount.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            // This non-unique, unnamed index on ConnectionId serves lookups and cascade deletes by
            // connection. The composite index below starts with DeviceId, so it cannot serve a
            // search on ConnectionId alone.
            var index = runtimeEntityType.AddIndex(
                new[] { connectionId },
                name: null,
                unique: false);

            // This unique index allows at most one invitation per (DeviceId, ConnectionId) pair.
            // For example, saving a second row with device D and connection C fails at the
            // database, while D with a different connection is accepted. With the previous index,
            // it fills unnamedIndexCount of 2.
            var index0 = runtimeEntityType.AddIndex(
                new[] { deviceId, connectionId },
                name: null,
                unique: true);

            // The caller gets the entity type back and uses it as declaringEntityType for
            // CreateForeignKey1 and as the argument to CreateAnnotations.
            return runtimeEntityType;
        }

        /// <summary>
        /// Both lookups use the null-forgiving operator, so the result depends on ConnectionId
        /// existing on declaringEntityType and a key on Id existing on principalEntityType. Cascade
        /// means deleting a principal row also deletes its invitations. required: true means each
        /// invitation must reference an existing principal.
        /// </summary>
        public static global::Microsoft.EntityFrameworkCore.Metadata.RuntimeForeignKey CreateForeignKey1(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType declaringEntityType, global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType principalEntityType)
        {
            var runtimeForeignKey = declaringEntityType.AddForeignKey(new[] { declaringEntityType.FindProperty("ConnectionId")! },
                principalEntityType.FindKey(new[] { principalEntityType.FindProperty("Id")! })!,
                principalEntityType,
                deleteBehavior: global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade,
                required: true);

            return runtimeForeignKey;
        }

        /// <summary>
        /// Null schema, view, function and SQL query annotations leave the type mapped only to the
        /// SharingInvitations table in the provider's default schema.
        /// </summary>
        public static void CreateAnnotations(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "SharingInvitations");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
