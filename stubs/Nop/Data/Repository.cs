// Stand-in for nopCommerce (Nop.Data): repositories over one in-memory store shared by every service.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Domain.Common;

namespace Nop.Data;

public interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>Snapshot of the table (copies of the rows).</summary>
    IQueryable<TEntity> Table { get; }
    Task<TEntity> GetByIdAsync(int? id);
    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids, bool includeDeleted = true);
    Task InsertAsync(TEntity entity);
    Task UpdateAsync(TEntity entity);
    Task DeleteAsync(TEntity entity);
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}

/// <summary>
/// Every entity of the host and of the plugin, one table per entity type. Rows are stored and handed out as copies,
/// so a change is kept only when it is written back, as with a database.
/// </summary>
public class InMemoryStore
{
    private readonly ConcurrentDictionary<Type, EntityTable> _tables = new();

    internal EntityTable For(Type type) => _tables.GetOrAdd(type, _ => new EntityTable());

    /// <summary>Puts rows in the store keeping their given Ids (a row without an Id gets the next one).</summary>
    public void Load(Type type, IEnumerable<BaseEntity> rows)
    {
        var table = For(type);
        lock (table.Lock)
        {
            foreach (var row in rows)
            {
                if (row.Id <= 0)
                    row.Id = table.LastId + 1;
                table.Rows[row.Id] = row.Copy();
                table.LastId = Math.Max(table.LastId, row.Id);
            }
        }
    }

    /// <summary>Forgets the rows of the entities whose tables were dropped, as the database would.</summary>
    internal void Drop(IEnumerable<string> tableNames)
    {
        foreach (var table in _tables.Where(t => tableNames.Contains(Mapping.NameCompatibilityManager.GetTableName(t.Key), StringComparer.OrdinalIgnoreCase)).Select(t => t.Value))
        {
            lock (table.Lock)
            {
                table.Rows.Clear();
                table.LastId = 0;
            }
        }
    }

    internal sealed class EntityTable
    {
        public readonly object Lock = new();
        public readonly SortedDictionary<int, BaseEntity> Rows = new();
        public int LastId;
    }
}

public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly InMemoryStore.EntityTable _table;

    public EntityRepository(InMemoryStore store)
    {
        _table = store.For(typeof(TEntity));
    }

    private List<TEntity> Snapshot(Func<TEntity, bool> filter = null)
    {
        lock (_table.Lock)
            return _table.Rows.Values.Cast<TEntity>().Where(filter ?? (_ => true)).Select(row => (TEntity)row.Copy()).ToList();
    }

    public IQueryable<TEntity> Table => Snapshot().AsQueryable();

    public Task<TEntity> GetByIdAsync(int? id)
    {
        lock (_table.Lock)
            return Task.FromResult(id.HasValue && _table.Rows.TryGetValue(id.Value, out var row) ? (TEntity)row.Copy() : null);
    }

    public Task<IList<TEntity>> GetByIdsAsync(IList<int> ids, bool includeDeleted = true)
    {
        var wanted = (ids ?? []).ToHashSet();
        return Task.FromResult<IList<TEntity>>(Snapshot(row => wanted.Contains(row.Id) && (includeDeleted || row is not ISoftDeletedEntity { Deleted: true })));
    }

    public Task InsertAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        lock (_table.Lock)
        {
            entity.Id = ++_table.LastId;
            _table.Rows[entity.Id] = entity.Copy();
        }
        return Task.CompletedTask;
    }

    public Task UpdateAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        lock (_table.Lock)
        {
            if (_table.Rows.ContainsKey(entity.Id))
                _table.Rows[entity.Id] = entity.Copy();
        }
        return Task.CompletedTask;
    }

    /// <summary>Removes the row; a soft-deletable row is only marked Deleted.</summary>
    public Task DeleteAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (entity is ISoftDeletedEntity softDeleted)
        {
            softDeleted.Deleted = true;
            return UpdateAsync(entity);
        }
        lock (_table.Lock)
            _table.Rows.Remove(entity.Id);
        return Task.CompletedTask;
    }

    public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        var match = predicate.Compile();
        lock (_table.Lock)
        {
            var ids = _table.Rows.Values.Cast<TEntity>().Where(match).Select(row => row.Id).ToList();
            ids.ForEach(id => _table.Rows.Remove(id));
            return Task.FromResult(ids.Count);
        }
    }
}
