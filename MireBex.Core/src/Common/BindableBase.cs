/*
 * Gives data-bound classes change notification. SetProperty stores a new value only when it
 * differs under the type's default equality comparer, then raises PropertyChanged with the
 * caller's member name. The overload with a callback runs that callback only after a real change.
 */
using System.Runtime.CompilerServices;

namespace MireBex.Core.Common
{
	/// <summary>
	/// Minimal INotifyPropertyChanged implementation for data binding.
	/// </summary>
	public abstract class BindableBase : System.ComponentModel.INotifyPropertyChanged
	{
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
		{
			if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(storage, value))
				return false;

			storage = value;
			RaisePropertyChanged(propertyName);
			return true;
		}

		protected virtual bool SetProperty<T>(ref T storage, T value, System.Action onChanged, [CallerMemberName] string propertyName = null)
		{
			// Delegating to the first overload keeps the equality check and the event in one
			// place, so onChanged runs after the event with the new value already stored.
			if (!SetProperty(ref storage, value, propertyName))
				return false;

			if (onChanged != null)
				onChanged();

			return true;
		}

		public void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
	}
}
