// Stand-in for nopCommerce (Nop.Data.Mapping): table and column names a plugin overrides.
using System.Reflection;

namespace Nop.Data.Mapping;

public interface INameCompatibility
{
    Dictionary<Type, string> TableNames { get; }
    Dictionary<(Type, string), string> ColumnName { get; }
}

/// <summary>Applies every INameCompatibility found in the loaded assemblies.</summary>
internal static class NameCompatibilityManager
{
    /// <summary>
    /// Rescans the loaded assemblies and creates every INameCompatibility on each call, whereas
    /// nopCommerce's NameCompatibilityManager builds its name maps once.
    /// </summary>
    private static IEnumerable<INameCompatibility> All() => AppDomain.CurrentDomain.GetAssemblies()
        .Where(assembly => !assembly.IsDynamic)
        .SelectMany(assembly => { try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
        .Where(type => typeof(INameCompatibility).IsAssignableFrom(type) && type is { IsAbstract: false, IsInterface: false })
        .Select(type => (INameCompatibility)Activator.CreateInstance(type));

    public static string GetTableName(Type type) =>
        All().Select(names => names.TableNames.GetValueOrDefault(type)).FirstOrDefault(name => name != null) ?? type.Name;

    public static string GetColumnName(Type type, string propertyName) =>
        All().Select(names => names.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(name => name != null) ?? propertyName;
}
