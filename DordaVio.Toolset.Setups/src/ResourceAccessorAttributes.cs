using System;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// Marks the getter of a property that gives the key of a resource the element refers to.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public sealed class ResourceGetterAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks the setter of a property that sets the key of a resource the element refers to.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public sealed class ResourceSetterAttribute : Attribute
	{
	}
}
