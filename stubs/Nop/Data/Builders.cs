// Stand-in for nopCommerce (Nop.Data.Mapping.Builders): per-entity column definitions.
using FluentMigrator.Builders.Create.Table;
using Nop.Core;

namespace Nop.Data.Mapping.Builders;

/// <summary>Columns of an entity's table beyond the ones Create.TableFor derives from its properties.</summary>
public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
{
    public abstract void MapEntity(CreateTableExpressionBuilder table);
}
