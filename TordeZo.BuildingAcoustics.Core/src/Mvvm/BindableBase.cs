/*
 * Base for view models that notify bindings: property setters call SetProperty, which stores the
 * value and raises PropertyChanged only on a real change. The expression overload turns a property
 * lambda into its name first.
 */
using System;
using System.ComponentModel;

using TordeZo.BuildingAcoustics.Core.ViewModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace TordeZo.BuildingAcoustics.Core.Mvvm
{
	public abstract class BindableBase : INotifyPropertyChanged
	{
		#region Public members

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion // Public members

		#region Internal members to be used by the extending ViewModels

		/// <summary>
		/// Returns false and raises nothing when object.Equals finds old and new equal. The name
		/// defaults to the calling property.
		/// </summary>
		protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
		{
			if (object.Equals(storage, value))
			{
				return false;
			}

			storage = value;
			this.OnPropertyChanged(propertyName);
			return true;
		}

		protected void OnPropertyChanged(string propertyName)
		{
			// The local copy keeps a handler removed between the check and the call from leaving a
			// null delegate to invoke.
			var propertyChangedHandler = PropertyChanged;
			if (propertyChangedHandler != null)
			{
				propertyChangedHandler(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		protected void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
		{
			var propertyName = PropertySupport.ExtractPropertyName(propertyExpression);
			this.OnPropertyChanged(propertyName);
		}

		#endregion // Internal members to be used by the extending ViewModels
	}
}
