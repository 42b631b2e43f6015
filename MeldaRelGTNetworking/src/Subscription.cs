using System;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace MeldaRel.GTNetworking
{
	public enum SubscriptionNotification
	{
		Add,
		Change,
		Remove
	}

	public delegate void SubscriptionEventHandler( object sender, SubscriptionEventArgs e );

	public delegate void SubscriptionChangedEventHandler( object sender, SubscriptionChangedEventArgs e );

	public class SubscriptionEventArgs : EventArgs
	{
		private string path;
		private object value;
		private object previousValue;
		private SubscriptionNotification reason;

		public SubscriptionEventArgs( string path, object value, object previousValue, SubscriptionNotification reason )
		{
			this.path = path;
			this.value = value;
			this.previousValue = previousValue;
			this.reason = reason;
		}

		public string Path { get { return this.path; } }

		public object Value { get { return this.value; } }

		public object PreviousValue { get { return this.previousValue; } }

		public SubscriptionNotification Reason { get { return this.reason; } }
	}

	public class SubscriptionChangedEventArgs : EventArgs
	{
		private SubscriptionNotification reason;

		public SubscriptionChangedEventArgs( SubscriptionNotification reason )
		{
			this.reason = reason;
		}

		public SubscriptionNotification Reason { get { return this.reason; } }
	}

	/// <summary>
	/// Hears the changes of the dictionary's keys that match Pattern, in which * stands for any
	/// run of characters within one path part. Notifications arrive on the thread that made the
	/// change, which for another station's change is not the UI thread.
	/// </summary>
	public class Subscription : Component, ISupportInitialize
	{
		private SharedDictionary dictionary;
		private string pattern;
		private Regex regex;

		public Subscription()
		{
		}

		public Subscription( IContainer container )
		{
			container.Add( this );
		}

		public event SubscriptionEventHandler Notified;

		public event SubscriptionChangedEventHandler SubscriptionChanged;

		/// <summary>
		/// Nothing waits for EndInit: the subscription joins its dictionary when Dictionary is set.
		/// </summary>
		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		/// <summary>
		/// Joining a dictionary notifies Add for each entry already there that matches; leaving it
		/// raises SubscriptionChanged with Remove.
		/// </summary>
		public SharedDictionary Dictionary
		{
			get { return this.dictionary; }
			set
			{
				if ( value == this.dictionary ) return;
				if ( null != this.dictionary )
				{
					this.dictionary.Unsubscribe( this );
					this.dictionary = null;
					if ( null != this.SubscriptionChanged )
						this.SubscriptionChanged( this, new SubscriptionChangedEventArgs( SubscriptionNotification.Remove ) );
				}
				this.dictionary = value;
				if ( null != value ) value.Subscribe( this );
			}
		}

		public string Pattern
		{
			get { return this.pattern; }
			set
			{
				this.pattern = value;
				this.regex = ( null == value ) ? null :
					new Regex( "^" + Regex.Escape( value ).Replace( @"\*", "[^/]*" ) + "$" );
			}
		}

		internal bool Matches( string path )
		{
			return null != this.regex && this.regex.IsMatch( path );
		}

		internal void OnNotified( SubscriptionEventArgs e )
		{
			if ( null != this.Notified ) this.Notified( this, e );
		}

		protected override void Dispose( bool disposing )
		{
			if ( disposing ) this.Dictionary = null;
			base.Dispose( disposing );
		}
	}
}
