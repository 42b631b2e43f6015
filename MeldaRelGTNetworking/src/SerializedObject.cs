using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MeldaRel.GTNetworking
{
	/// <summary>
	/// A value that swaps its contents for a form that can cross the network before it is
	/// serialized, and swaps them back once it is deserialized.
	/// </summary>
	public interface ISerializedObjectAware
	{
		object GetNetworkSafeContents( ComAwareBinaryFormatter fmt );

		void RevertToUnsafeContents( ComAwareBinaryFormatter fmt );
	}

	/// <summary>
	/// The binary formatter of the dictionary's values, aware of ISerializedObjectAware.
	/// </summary>
	public class ComAwareBinaryFormatter
	{
		public byte[] Serialize( object graph )
		{
			ISerializedObjectAware aware = graph as ISerializedObjectAware;
			if ( null != aware )
			{
				graph = aware.GetNetworkSafeContents( this );
			}
			MemoryStream stream = new MemoryStream();
			new BinaryFormatter().Serialize( stream, graph );
			return stream.ToArray();
		}

		public object Deserialize( byte[] buffer, int offset, int count )
		{
			object graph = new BinaryFormatter().Deserialize( new MemoryStream( buffer, offset, count ) );
			ISerializedObjectAware aware = graph as ISerializedObjectAware;
			if ( null != aware )
			{
				aware.RevertToUnsafeContents( this );
			}
			return graph;
		}
	}

	/// <summary>
	/// An object held in its serialized form.
	/// </summary>
	[Serializable()]
	public class SerializedObject
	{
		private byte[] data;

		public SerializedObject( ComAwareBinaryFormatter fmt, object obj )
		{
			this.data = fmt.Serialize( obj );
		}

		public object GetObject( ComAwareBinaryFormatter fmt )
		{
			return fmt.Deserialize( this.data, 0, this.data.Length );
		}
	}
}
