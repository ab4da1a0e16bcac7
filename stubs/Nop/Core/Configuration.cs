// Stand-in for nopCommerce (Nop.Core.Configuration): marker of settings classes.
namespace Nop.Core.Configuration;

/// <summary>Settings class: each public property is stored as a Setting row named "typename.property".</summary>
public interface ISettings
{
}
