using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;

namespace DordaVio.Toolset.ViewModels
{
	/// <summary>
	/// Implements the <see cref="INotifyPropertyChanged"/> interface and provides helper methods
	/// for raising the event. Use <see cref="OnPropertyChangedAsync"/> to do the callback asynchronously.
	/// </summary>
	[Serializable]
	public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
	{
		/// <summary>
		/// Called when a property value is changed.
		/// </summary>
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Dispatcher of the thread that created the object, if it has one, used for asynchronous
		/// notifications. FromThread creates no dispatcher for a thread that has none.
		/// </summary>
		[NonSerialized]
		private readonly Dispatcher _ownerDispatcher = Dispatcher.FromThread(Thread.CurrentThread);

		/// <summary>
		/// Called when one or more property values are changed.
		/// </summary>
		protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			if (args == null)
				throw new ArgumentNullException("args");

			// Handlers are read from the event field each time, so one removed between the check
			// and the call can still leave a null here on another thread.
			if (PropertyChanged != null)
			{
                PropertyChanged(this, args);
            }
		}

		/// <summary>
		/// Called when on or more property values have changed. The notification handlers
		/// are invoked asynchronously through the creating thread's <see cref="Dispatcher"/>.
		/// </summary>
		protected void OnPropertyChangedAsync(PropertyChangedEventArgs args)
		{
			// The dispatcher is the one for the thread that created the object, so handlers run on
			// that thread's queue; after deserialization, or when that thread had no dispatcher,
			// the calling thread's dispatcher is used.
			var dispatcher = _ownerDispatcher ?? Dispatcher.CurrentDispatcher;
			dispatcher.BeginInvoke(new Action<PropertyChangedEventArgs>(OnPropertyChanged), args);
		}

		/// <summary>
		/// Call when a property value changes with no arguments except the name.
		/// </summary>
		protected void OnPropertyChanged(string name)
		{
			OnPropertyChanged(new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// Call when a property value changes, naming the property with a lambda of the form () =&gt; this.Property.
		/// </summary>
		protected void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
		{
			OnPropertyChanged(new PropertyChangedEventArgs(PrivateExtractPropertyName(propertyExpression)));
		}

		/// <summary>
		/// Gets the name of the property a lambda of the form () =&gt; this.Property names.
		/// </summary>
		protected static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
		{
			return PrivateExtractPropertyName(propertyExpression);
		}

		/// <summary>
		/// Call when all properties on the object may have changed
		/// </summary>
		protected void OnAllPropertiesChanged()
		{
			// Raises one event meaning every property changed, so bindings re-read all values.
			OnPropertyChanged(PropertyChangedEventArgsExtensions.All);
		}

		/// <summary>
		/// Assign a property and signal the callback.
		/// </summary>
		protected bool Set<T>(PropertyChangedEventArgs args, ref T oldValue, T newValue)
		{
			return Set(args, ref oldValue, newValue, false);
		}
		/// <summary>
		/// Assign a property and signal the callback
		/// </summary>
		protected bool Set<T>(PropertyChangedEventArgs args, ref T oldValue, T newValue, bool asyncPropertyChanged)
		{
			bool changed = false;
			// Never use == to test for reference equality since the type may implement operator ==.
			if (!EqualityComparer<T>.Default.Equals(oldValue, newValue))
			{
				oldValue = newValue;
				if (asyncPropertyChanged)
				{
					OnPropertyChangedAsync(args);
				}
				else
				{
					OnPropertyChanged(args);
				}
				changed = true;
			}
			return changed;
		}

		/// <summary>
		/// Makes the event arguments for the property a lambda of the form () =&gt; this.Property
		/// names, so the name is checked by the compiler.
		/// </summary>
		public static PropertyChangedEventArgs CreatePropertyChangedEventArgs<T>(Expression<Func<T>> propertyExpression)
		{
			return new PropertyChangedEventArgs(PrivateExtractPropertyName(propertyExpression));
		}

		/// <summary>
		/// Accepts only lambdas of the form () =&gt; this.Property on an instance property and
		/// returns the bare property name.
		/// </summary>
		private static string PrivateExtractPropertyName(
			LambdaExpression propertyExpression)
		{
			if (propertyExpression == null)
			{
				throw new ArgumentNullException("propertyExpression");
			}
			var member = propertyExpression.Body as MemberExpression;
			if (member == null)
			{
				throw new ArgumentException("Not a member expression", "propertyExpression");
			}
			var property = member.Member as PropertyInfo;
			if (property == null)
            {
                throw new ArgumentException("Not a property", "propertyExpression");
            }
            // Only the getter is checked, so a write-only property fails here with a null
            // reference instead of an argument exception.
            if (property.GetGetMethod(true).IsStatic)
			{
				throw new ArgumentException("Can't be static", "propertyExpression");
			}
			return member.Member.Name;
		}
	}
}
