// Stand-ins for the MeldaRel.SharedPhidgets components, which share Phidget sensor boards. There
// is no board here. No device is attached unless the environment variable
// SHAREDPHIDGETS_ATTACHED is 1; then each reports attached from the start, and
// InterfaceKit.RaiseSensorChange and RFID.RaiseTag raise their events, as a board would.
using System;
using System.ComponentModel;

namespace MeldaRel.SharedPhidgets
{
	public class ConnectionManager : Component
	{
		public string SharedDictionaryURL;

		public ConnectionManager( IContainer container )
		{
			container.Add( this );
		}
	}

	public class PhidgetComponent : Component
	{
		public bool AutoAttach;
		public object PhidgetDevice;

		public PhidgetComponent( IContainer container )
		{
			container.Add( this );
		}

		public bool Attached
		{
			get { return "1" == Environment.GetEnvironmentVariable( "SHAREDPHIDGETS_ATTACHED" ); }
		}
	}

	public class Output
	{
		public bool State;
	}

	public delegate void IndexSensorChangeEventHandler( object sender, IndexSensorChangeEventArgs e );

	public class IndexSensorChangeEventArgs : EventArgs
	{
		public readonly int Index;
		public readonly int Value;

		public IndexSensorChangeEventArgs( int index, int value )
		{
			this.Index = index;
			this.Value = value;
		}
	}

	/// <summary>
	/// A board of 8 sensors and 8 digital outputs.
	/// </summary>
	public class InterfaceKit : PhidgetComponent
	{
		public readonly Output[] Outputs = new Output[] { new Output(), new Output(), new Output(), new Output(), new Output(), new Output(), new Output(), new Output() };

		public event IndexSensorChangeEventHandler SensorChange;

		public InterfaceKit( IContainer container ) : base( container )
		{
		}

		public void RaiseSensorChange( int index, int value )
		{
			if ( null != this.SensorChange ) this.SensorChange( this, new IndexSensorChangeEventArgs( index, value ) );
		}
	}

	public class Motor
	{
		public double Position;
	}

	public class Servo : PhidgetComponent
	{
		public readonly Motor[] Motors = new Motor[] { new Motor() };

		public Servo( IContainer container ) : base( container )
		{
		}
	}

	public delegate void RFIDTagEventHandler( object sender, RFIDTagEventArgs e );

	public class RFIDTagEventArgs : EventArgs
	{
		public readonly string Tag;

		public RFIDTagEventArgs( string tag )
		{
			this.Tag = tag;
		}
	}

	public class RFID : PhidgetComponent
	{
		public float DelayTime;
		public bool UseDelayTime;

		public event RFIDTagEventHandler Tag;

		public RFID( IContainer container ) : base( container )
		{
		}

		public void RaiseTag( string tag )
		{
			if ( null != this.Tag ) this.Tag( this, new RFIDTagEventArgs( tag ) );
		}
	}
}
