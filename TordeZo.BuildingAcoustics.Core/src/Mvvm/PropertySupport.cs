using System;
using System.Linq.Expressions;
using System.Reflection;

namespace TordeZo.BuildingAcoustics.Core.Mvvm
{
	public static class PropertySupport
	{
		/// <summary>
		/// Returns the name of the property that a lambda such as () => Name reads.
		/// </summary>
		public static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
		{
			if (propertyExpression == null)
			{
				throw new ArgumentNullException(nameof(propertyExpression));
			}

			if (propertyExpression.Body is not MemberExpression memberExpression || memberExpression.Member is not PropertyInfo property)
			{
				throw new ArgumentException("The expression is not a property access.", nameof(propertyExpression));
			}

			return property.Name;
		}
	}
}
