// Stand-in for nopCommerce (Nop.Data.Extensions): Create.TableFor<T>() for FluentMigrator migrations.
using System.Reflection;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Extensions;

public static class FluentMigratorExtensions
{
    /// <summary>
    /// Adds double and leaves out byte[], which nopCommerce's own type map turns into a binary
    /// column; properties of any type missing here get no column.
    /// </summary>
    private static readonly Dictionary<Type, Func<ICreateTableColumnAsTypeSyntax, ICreateTableColumnOptionOrWithColumnSyntax>> ColumnTypes = new()
    {
        [typeof(int)] = column => column.AsInt32(),
        [typeof(long)] = column => column.AsInt64(),
        [typeof(bool)] = column => column.AsBoolean(),
        [typeof(decimal)] = column => column.AsDecimal(18, 4),
        [typeof(double)] = column => column.AsDouble(),
        [typeof(DateTime)] = column => column.AsDateTime2(),
        [typeof(Guid)] = column => column.AsGuid(),
        [typeof(string)] = column => column.AsString(int.MaxValue)
    };

    /// <summary>
    /// Creates the entity's table: Id identity key, the columns of its NopEntityBuilder, then each other public
    /// read/write property of a simple type (enums and other types are skipped).
    /// </summary>
    public static CreateTableExpressionBuilder TableFor<TEntity>(this ICreateExpressionRoot create) where TEntity : BaseEntity
    {
        var type = typeof(TEntity);
        var table = (CreateTableExpressionBuilder)create.Table(NameCompatibilityManager.GetTableName(type));
        table.WithColumn(NameCompatibilityManager.GetColumnName(type, nameof(BaseEntity.Id))).AsInt32().PrimaryKey().Identity();

        var builderType = type.Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(t));
        if (builderType != null)
            ((NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);

        var mapped = table.Expression.Columns.Select(column => column.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite))
        {
            var name = NameCompatibilityManager.GetColumnName(type, property.Name);
            var nullable = Nullable.GetUnderlyingType(property.PropertyType);
            var valueType = nullable ?? property.PropertyType;
            if (mapped.Contains(name) || valueType.IsEnum)
                continue;

            if (!ColumnTypes.TryGetValue(valueType, out var asType))
                continue;

            var column = asType(table.WithColumn(name));
            if (nullable != null || valueType == typeof(string))
                column.Nullable();
            else
                column.NotNullable();
        }

        return table;
    }
}
