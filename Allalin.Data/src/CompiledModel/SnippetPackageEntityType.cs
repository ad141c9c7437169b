/*
 * Builds the runtime metadata Entity Framework Core uses for the SnippetPackage entity, so the
 * model does not have to be built from conventions. Create registers the entity type on the given
 * model with its three properties and a primary key over Id, then returns it. CreateAnnotations
 * takes that returned type and adds its relational mapping, so it has to run after Create.
 */
namespace Allalin.Data.CompiledModel
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.EntityFrameworkInternal]
    public class SnippetPackageEntityType
    {
        public static global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType Create(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeModel model, global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType? baseEntityType = null)
        {
            // The counts 3 and 1 match the three AddProperty calls and the single AddKey call
            // below.
            var runtimeEntityType = model.AddEntityType(
                "Allalin.Core.SnippetPackage",
                typeof(global::Allalin.Core.SnippetPackage),
                baseEntityType,
                propertyCount: 3,
                keyCount: 1);

            // Throw as the after-save behavior makes EF Core raise an error if Id is changed once
            // the entity has been saved, which protects the key value.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(global::System.Guid),
                propertyInfo: typeof(global::Allalin.Core.SnippetPackage).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SnippetPackage).GetField("<Id>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                afterSaveBehavior: global::Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Throw,
                sentinel: new global::System.Guid("00000000-0000-0000-0000-000000000000"));

            // No value converter is set, so the column holds the tick count as a plain long.
            var createdAtUtcTicks = runtimeEntityType.AddProperty(
                "CreatedAtUtcTicks",
                typeof(long),
                propertyInfo: typeof(global::Allalin.Core.SnippetPackage).GetProperty("CreatedAtUtcTicks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SnippetPackage).GetField("<CreatedAtUtcTicks>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                sentinel: 0L);

            // Name is mapped without a sentinel, unlike the two value-type properties above.
            var name = runtimeEntityType.AddProperty(
                "Name",
                typeof(string),
                propertyInfo: typeof(global::Allalin.Core.SnippetPackage).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
                fieldInfo: typeof(global::Allalin.Core.SnippetPackage).GetField("<Name>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly));

            // The key can only be built after the id property exists, and SetPrimaryKey then makes
            // it the entity's primary key.
            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            return runtimeEntityType;
        }

        public static void CreateAnnotations(global::Microsoft.EntityFrameworkCore.Metadata.RuntimeEntityType runtimeEntityType)
        {
            // With null function, schema, SQL query and view annotations, the entity maps only to
            // the SnippetPackages table in the default schema.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "SnippetPackages");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
