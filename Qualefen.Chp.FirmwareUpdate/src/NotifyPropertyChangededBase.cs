using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using System.Collections.Generic;

namespace Qualefen.Chp.FirmwareUpdate
{
	/// <summary>
	/// Base class for objects which will need to inform others that a property value has changed.
	/// </summary>
	[Serializable]
	public abstract class NotifyPropertyChangededBase : INotifyPropertyChanged
	{
		/// <summary>
		/// If a value is different then update field - else don't!
		/// <example>
		/// <code>
		/// public string Info {
		///     get { return this._info; }
		///     set { this.Set(s_infoChangedArgs, ref _info, value); }
		/// }
		/// </code>
		/// </example>
		/// </summary>
		/// <typeparam name="T">type of the value</typeparam>
		/// <param name="args">
		///  This code returns a PropertyChangedEventArgs object that can be passed to the OnPropertyChanged
		///  method to notify WPF bindings that the argument."Info" property has changed.
		/// </param>
		/// <param name="oldValue">Field to update</param>
		/// <param name="newValue">New value</param>
		/// <returns>True if oldValue updated - else false</returns>
		protected bool Set<T>(PropertyChangedEventArgs args, ref T oldValue, T newValue)
		{
			return Set(args, ref oldValue, newValue, false);
		}

		/// <summary>
		/// If a value is different then update field - else don't!
		/// <example>
		/// <code>
		/// public string Info {
		///     get { return this._info; }
		///     set { this.Set(s_infoChangedArgs, ref _info, value, false); }
		/// }
		/// </code>
		/// </example>
		/// </summary>
		/// <typeparam name="T">type of the value</typeparam>
		/// <param name="args">
		///  This code returns a PropertyChangedEventArgs object that can be passed to the OnPropertyChanged
		///  method to notify WPF bindings that the argument."Info" property has changed.
		/// </param>
		/// <param name="oldValue">Field to update</param>
		/// <param name="newValue">New value</param>
		/// <param name="asyncPropertyChanged">Perform the OnPropertyChanged on a asynchronously</param>
		/// <returns>True if oldValue updated - else false</returns>		
		protected bool Set<T>(PropertyChangedEventArgs args, ref T oldValue, T newValue, bool asyncPropertyChanged)
		{
			var isPropertyChanged = false;
			// The default comparer handles null and uses IEquatable<T> where present. Equal values
			// return false and raise nothing.
			if(!EqualityComparer<T>.Default.Equals(oldValue, newValue))
			{
				// The field is assigned before notifying, so handlers that read the property see
				// the new value.
				oldValue = newValue;
				if(asyncPropertyChanged)
				{
					// Set returns true before the event is raised; the notification runs later on
					// the dispatcher.
					OnPropertyChangedAsync(args);
				}
				else
				{
					OnPropertyChanged(args);
				}
				isPropertyChanged = true;
			}
			return isPropertyChanged;
		}

		/// <summary>
		/// Raised when a property on this object has a new value.
		/// </summary>
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Triggers the PropertyChanged event for the property that has just changed.
		/// </summary>
		/// <param name="args">This code returns a PropertyChangedEventArgs object that can be passed to
		/// the OnPropertyChanged method to notify WPF bindings that the argument."Info" property
		/// has changed.</param>
		protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			if(args == null)
			{
				throw new ArgumentNullException(nameof(args));
			}

			if(this.PropertyChanged != null)
			{
				this.PropertyChanged(this, args);
			}
		}

		/// <summary>
		/// Dispatcher of the thread that created the object, if it has one; FromThread creates none.
		/// </summary>
		[NonSerialized]
		private readonly Dispatcher m_ownerDispatcher = Dispatcher.FromThread(Thread.CurrentThread);

		protected void OnPropertyChangedAsync(PropertyChangedEventArgs args)
		{
			// The creating thread's dispatcher is used, so a call from a worker thread without a
			// message loop still reaches a running queue. After deserialization, or when the
			// creating thread had none, the calling thread's dispatcher is used.
			(this.m_ownerDispatcher ?? Dispatcher.CurrentDispatcher).BeginInvoke(new Action<PropertyChangedEventArgs>(this.OnPropertyChanged), new object[] { args });
		}

		/// <summary>
		/// Convenience method for raising the PropertyChanged event.
		/// </summary>
		/// <param name="name">The name of the property that has changed.</param>
		protected void OnPropertyChanged(string name)
        {
			// A null or empty name tells WPF bindings that every property changed.
			this.OnPropertyChanged(new PropertyChangedEventArgs(name));
        }

		/// <summary>
		/// Convenience method for raising the PropertyChanged event with PropertyChangedEventArgsExtensions.All.
		/// </summary>
		protected void OnAllPropertiesChanged()
		{
			this.OnPropertyChanged(PropertyChangedEventArgsExtensions.All);
		}
	}
}
