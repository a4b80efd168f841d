/*
 * Keeps validation errors per property name and calls the supplied callback whenever a property's
 * errors are stored or removed. Every change goes through SetErrors, which the clear and
 * expression overloads resolve to. A property without errors has no entry, so HasErrors only
 * counts entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TordeZo.BuildingAcoustics.Core.Mvvm;

namespace TordeZo.BuildingAcoustics.Core.ViewModel
{
	public class ErrorsContainer<T>
	{
		#region Member variables

		private readonly Action<string> raiseErrorsChanged;
		/// <summary>
		/// Shared empty result for properties without errors, so GetErrors never returns null.
		/// </summary>
		private static readonly T[] noErrors = new T[0];
		protected readonly Dictionary<string, List<T>> validationResults;

		#endregion Member variables

		#region Constructors

		public ErrorsContainer(Action<string> raiseErrorsChanged)
		{
			if (raiseErrorsChanged == null)
			{
				throw new ArgumentNullException("raiseErrorsChanged");
			}

			this.raiseErrorsChanged = raiseErrorsChanged;
			this.validationResults = new Dictionary<string, List<T>>();
		}

		#endregion Constructors

		#region Public members

		public bool HasErrors
		{
			get { return this.validationResults.Count != 0; }
		}

		public IEnumerable<T> GetErrors(string propertyName)
		{
			// Null maps to the empty-string key, matching how SetErrors stores null names.
			propertyName = propertyName ?? string.Empty;

			List<T> propertyErrors;
			if (this.validationResults.TryGetValue(propertyName, out propertyErrors))
			{
				return propertyErrors;
			}

			return ErrorsContainer<T>.noErrors;
		}

		public void ClearErrors<TProperty>(System.Linq.Expressions.Expression<Func<TProperty>> propertyExpression)
		{
			var propertyName = PropertySupport.ExtractPropertyName(propertyExpression);
			this.ClearErrors(propertyName);
		}

		public void ClearErrors(string propertyName)
		{
			// An empty list makes SetErrors drop the entry, raising the callback only if one
			// existed.
			this.SetErrors(propertyName, new List<T>());
		}

		public void SetErrors<TProperty>(System.Linq.Expressions.Expression<Func<TProperty>> propertyExpression, IEnumerable<T> propertyErrors)
		{
			var propertyName = PropertySupport.ExtractPropertyName(propertyExpression);
			this.SetErrors(propertyName, propertyErrors);
		}

		public void SetErrors(string propertyName, IEnumerable<T> newValidationResults)
		{
			propertyName = propertyName ?? string.Empty;
			bool existingValidationContains = this.validationResults.ContainsKey(propertyName);
			bool newValidationContains = ((newValidationResults != null) && (newValidationResults.Count() > 0));

			// Example: no stored entry plus a null or empty list changes nothing and raises
			// nothing.
			bool validationChanged = existingValidationContains || newValidationContains;
			if (validationChanged)
			{
				if (newValidationContains)
				{
					// Copying into a new list keeps later changes to the caller's sequence out of
					// the stored errors.
					this.validationResults[propertyName] = new List<T>(newValidationResults);
					this.raiseErrorsChanged(propertyName);
				}
				else
				{
					this.validationResults.Remove(propertyName);
					this.raiseErrorsChanged(propertyName);
				}
			}
		}

		#endregion Public members
	}
}
