// Stand-in for nopCommerce (Nop.Web.Framework.Mvc): property marker.
namespace Nop.Web.Framework.Mvc;

/// <summary>Marks a string property the host must not trim when binding (the stand-in trims nothing).</summary>
[AttributeUsage(AttributeTargets.Property)]
public class NoTrimAttribute : Attribute
{
}
