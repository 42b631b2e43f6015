/*
 * Map keeps values in a private Hashtable and lowercases every string key on the way in, so
 * lookups ignore case. The IDictionary members turn object keys into strings with ToString and
 * call the string members, so every path shares the same lowercasing. Before a network send,
 * GetNetworkSafeContents builds a new Map whose non-null values are wrapped in SerializedObject,
 * and RevertToUnsafeContents undoes this in place by unwrapping each value into a new table.
 * ToString builds a shortened one-line summary.
 */
using System;
using System.Collections;
using System.Text;

namespace MeldaRel.GTNetworking
{
	[Serializable()]
	public class Map : IDictionary, ISerializedObjectAware 
	{
		/// <summary>
		/// Holds only lowercased string keys; RevertToUnsafeContents replaces the whole table, so
		/// Keys, Values, enumerators or SyncRoot taken earlier still refer to the old table.
		/// </summary>
		private Hashtable items;

		public Map()
		{
			items = new Hashtable();
		}

		/// <summary>
		/// A map behaves like an Hashtable but its keys are case insensitives. 
		/// </summary>
		public object this[string key]
		{
			get
			{
				// A key that is not present gives null, as the Hashtable indexer does; "Port" and
				// "PORT" both read the entry stored under "port".
				return items[key.ToLower()];
			}
			
			set
			{
				// Unlike Add, this overwrites an existing entry that differs only in case.
				items[key.ToLower()] = value;
			}
		}
		#region ISerializedObjectAware Members

        object ISerializedObjectAware.GetNetworkSafeContents(ComAwareBinaryFormatter fmt)
		{
            // The copy is built in a new Map, so this instance's own values stay unwrapped.
            Map map = new Map();
			// Each of the objects is already serialized individually.  We are
			// going to send it serialized so it doesn't get processed with
			// the rest of the paremeters.
            lock (items.SyncRoot)
            {
                foreach (DictionaryEntry entry in items)
                {
                    if (entry.Value != null)
                    {
                        // A value that is already a SerializedObject is copied as is, so it is
                        // never wrapped twice.
                        if (entry.Value is SerializedObject)
                        {
                            map.items.Add(entry.Key, entry.Value);
                        }
                        else
                        {
                            map.items.Add(entry.Key, new SerializedObject(fmt, entry.Value));
                        }
                    }
                    else
                    {
                        // Null values are kept as null rather than wrapped.
                        map.items.Add(entry.Key, null);
                    }
                }
            }
			
			return map;
		}

        void ISerializedObjectAware.RevertToUnsafeContents(ComAwareBinaryFormatter fmt)
		{
            lock (items.SyncRoot)
            {
                // Entries go into a new table because the table being enumerated must not be
                // changed inside the foreach.
                Hashtable cloneitems = new Hashtable();

                // We need the ToUnSafeContents to be symetrical with the ToNetworkSafeContents, if not
                // the final result will end with one level too many serialization
                foreach (DictionaryEntry entry in items)
                {
                    SerializedObject obj = entry.Value as SerializedObject;
                    if (obj != null)
                    {
                        // Only wrapped values are unwrapped, which mirrors the wrapping done in
                        // GetNetworkSafeContents.
                        cloneitems[entry.Key] = obj.GetObject(fmt);
                    }
                    else
                    {
                        cloneitems[entry.Key] = items[entry.Key];
                    }
                }
                // after we've filled up the new hashtable with actual objects, assign it
                items = cloneitems;
            }
		}

		#endregion

        public void Add(string key, object value)
        {
            // Hashtable.Add throws ArgumentException on a duplicate key, so adding "Name" after
            // "name" fails.
            items.Add(key.ToLower(), value);
        }

        public void Remove(string key)
        {
            items.Remove(key.ToLower());
        }

        public bool Contains(string key)
        {
            return items.Contains(key.ToLower());
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("Map: ");

            if( Count == 0 )
            {
                sb.Append("empty");
            }
            else
            {
                int itemsSoFar = 0;
                foreach( DictionaryEntry entry in items )
                {
                    // append a separator if not the first iteration
                    if( itemsSoFar > 0 )
                        sb.Append(", ");

                    // if we're getting long, chop it off
                    if( sb.Length > 200 )
                    {
                        // Past 200 characters a '+' is written, but the loop stops only when more
                        // than one item remains; for example, with 5 items and 3 written it ends
                        // with "+2 more items", while with one left that item is still written
                        // after the '+'.
                        sb.Append('+');
                        int itemsRemaining = Count - itemsSoFar;
                        if( itemsRemaining > 1 )
                        {
                            sb.Append(itemsRemaining.ToString());
                            sb.Append(" more items");
                            break;
                        }
                    }

                    // Every insertion path stores a lowercased string, so this cast yields a
                    // string.
                    string key = entry.Key as string;
                    // A key longer than 10 characters is cut to its first 7 plus "...", which
                    // makes 10 characters in total.
                    if( key.Length > 10 )
                    {
                        sb.Append( key, 0, 7 );
                        sb.Append("...");
                    }
                    else
                    {
                        sb.Append(key);
                    }

                    sb.Append(" := ");
                    string val = entry.Value == null ? "(null)" : entry.Value.ToString();
                    // In the same way, a value longer than 30 characters is cut to 27 plus "...".
                    if (val.Length > 30)
                    {
                        sb.Append(val, 0, 27);
                        sb.Append("...");
                    }
                    else
                    {
                        sb.Append(val);
                    }
                    ++itemsSoFar;
                }
            }

            return sb.ToString();
        }

        #region IDictionary Members

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IDictionaryEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        object IDictionary.this[object key]
        {
            get
            {
                // Object keys pass through ToString, so an integer key 5 is stored and found as
                // "5".
                return this[key.ToString()];
            }
            set
            {
                this[key.ToString()] = value;
            }
        }

        void IDictionary.Remove(object key)
        {
            this.Remove(key.ToString());
        }

        bool IDictionary.Contains(object key)
        {
            return this.Contains(key.ToString());
        }

        public void Clear()
        {
            items.Clear();
        }

        public ICollection Values
        {
            get { return items.Values; }
        }

        void IDictionary.Add(object key, object value)
        {
            this.Add(key.ToString(), value);
        }

        public ICollection Keys
        {
            get { return items.Keys; }
        }

        #endregion

        #region ICollection Members

        public bool IsFixedSize
        {
            get { return false; }
        }

        public bool IsSynchronized
        {
            // Only the two serialization methods lock on SyncRoot; the other members take no lock.
            get { return false; }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public void CopyTo(Array array, int index)
        {
            items.CopyTo(array, index);
        }

        public object SyncRoot
        {
            get { return items.SyncRoot; }
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }

        #endregion
    }
}
