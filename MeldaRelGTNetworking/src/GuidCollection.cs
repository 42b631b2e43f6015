/*
 * A growable list of Guid values with IList members and set-style operators. Items occupy
 * items[0..count). The array grows to max(length+4, length*1.5) when full and shrinks when count
 * drops below length/1.5. ReadOnly() returns a view that shares SyncRoot, forwards every read to
 * the wrapped list and rejects writes, so it reflects later changes to the original. The operators
 * treat null as Empty and return new collections without duplicates.
 */
using System;
using System.Collections;

namespace MeldaRel.GTNetworking {
public class GuidCollection : IList, ICloneable {
	private int count;
	private Guid[] items;
	private object syncroot;
	private bool isreadonly;
	/// <summary>
	/// Set only in a read-only view. In that case items is null and every read is delegated.
	/// </summary>
	private GuidCollection wrapped;

	private GuidCollection(GuidCollection wrapped) {
		count = 0;
		items = null;
		syncroot = wrapped.syncroot;
		isreadonly = true;
		this.wrapped = wrapped;
	}

	public GuidCollection() {
		count = 0;
		// Default capacity 4.
		items = new Guid[4];
		syncroot = new object();
		isreadonly = false;
		wrapped = null;
	}

	public GuidCollection(int capacity) {
		if (capacity < 0) {
			throw new ArgumentOutOfRangeException("capacity");
		}
		count = 0;
		items = new Guid[capacity];
		syncroot = new object();
		isreadonly = false;
		wrapped = null;
	}
	
	public GuidCollection(Guid guid) {
		count = 1;
		items = new Guid[1] { guid };
		syncroot = new object();
		isreadonly = false;
		wrapped = null;
	}

	/// <summary>
	/// Capacity equals the count, so the first Add reallocates.
	/// </summary>
	public GuidCollection(ICollection collection) {
		count = collection.Count;
		items = new Guid[count];
		collection.CopyTo(items, 0);
		syncroot = new object();
		isreadonly = false;
		wrapped = null;
	}

	/// <summary>
	/// A view clones the list it wraps, so the clone is always writable. The copy keeps the full
	/// capacity and gets its own SyncRoot.
	/// </summary>
	public object Clone() {
		if (isreadonly) {
			return wrapped.Clone();
		} else {
			GuidCollection c = new GuidCollection();
			c.items = items.Clone() as Guid[];
			c.count = count;
			return c;
		}
	}

	/// <summary>
	/// Holds the array and count taken when it was created, so items added afterwards are not
	/// enumerated.
	/// </summary>
	private class Enumerator : IEnumerator {
		private Guid[] items;
		private int count;
		private int index;
		public Enumerator(Guid[] items, int count) {
			this.items = items;
			this.count = count;
			index = -1;
		}
		
		public bool MoveNext() { return (++index) < count; }
		
		public object Current { get { return items[index]; } }

		public void Reset() { index = -1; }
	}

	public IEnumerator GetEnumerator() {
		if (isreadonly) {
			return wrapped.GetEnumerator();
		} else {
			return new Enumerator(this.items, this.count);
		}
	}

	public int Count {
		get {
			if (isreadonly) {
				return wrapped.Count;
			} else {
				return this.count;
			}
		}
	}

	/// <summary>
	/// Callers must lock SyncRoot themselves.
	/// </summary>
	public bool IsSynchronized { get { return false; } }

	public object SyncRoot { get { return syncroot; } }

	public void CopyTo(Array array, int index) {
		if (isreadonly) {
			wrapped.CopyTo(array, index);
		} else {
			Array.Copy(items, 0, array, index, count);
		}
	}

	public bool IsFixedSize { get { return false; } }

	public bool IsReadOnly { get { return isreadonly; } }

	/// <summary>
	/// Unboxing a null or non-Guid value throws.
	/// </summary>
	object IList.this[int index] {
		get { return this[index]; }
		set { this[index] = (Guid)value; }
	}

	int IList.Add(object value) {
		return Add((Guid)value);
	}

	bool IList.Contains(object value) {
		return Contains((Guid)value);
		
	}

	int IList.IndexOf(object value) {
		return IndexOf((Guid)value);
	}

	void IList.Insert(int index, object value) {
		Insert(index, (Guid)value);
	}

	void IList.Remove(object value) {
		Remove((Guid)value);
	}
	
	public Guid this[int index] {
		get {
			if (isreadonly) {
				return wrapped[index];
			} else {
				if (index < 0 || index >= count) {
					throw new ArgumentOutOfRangeException("index");
				}
				return this.items[index];
			}
		}
		set {
			if (isreadonly) {
				throw new NotSupportedException("Collection is read-only.");
			}
			if (index < 0 || index >= count) {
				throw new ArgumentOutOfRangeException("index");
			}
			items[index] = value;
		}
	}
	
	/// <summary>
	/// With unique set, an existing match returns its index and nothing is added. For example,
	/// {A,B} with Add(B,true) returns 1.
	/// </summary>
	public int Add(Guid value, bool unique) {
		int index = unique ? IndexOf(value) : -1;
		if (-1 == index) {
			index = Add(value);
		}
		return index;
	}
	
	public int Add(Guid value) {
		if (isreadonly) {
			throw new NotSupportedException("Collection is read-only.");
		}
		if (count == items.Length) {
			// Capacity grows 4→8→12→18. A capacity of 0 grows to 4.
			Guid[] newitems = new Guid[Math.Max(items.Length + 4, (int)(items.Length * 1.5))];
			items.CopyTo(newitems, 0);
			items = newitems;
		}
		int index = count++;
		items[index] = value;
		return index;
	}

	public void Clear() {
		if (isreadonly) {
			throw new NotSupportedException("Collection is read-only.");
		}
		// Also resets the capacity to 4.
		count = 0;
		items = new Guid[4];
	}
	
	public bool Contains(Guid value) {
		return -1 != IndexOf(value);
	}
	
	public int IndexOf(Guid value) {
		if (isreadonly) {
			return wrapped.IndexOf(value);
		} else {
			for (int i = 0; i < count; i++) {
				if (value == items[i]) {
					return i;
				}
			}
			return -1;
		}
	}

	public int LastIndexOf(Guid value) {
		if (isreadonly) {
			return wrapped.LastIndexOf(value);
		} else {
			for (int i = count - 1; i >= 0; --i) {
				if (value == items[i]) {
					return i;
				}
			}
			return -1;
		}
	}

	public void Insert(int index, Guid value) {
		if (isreadonly) {
			throw new NotSupportedException("Collection is read-only.");
		}
		if (index < 0 || index > count) {
			throw new ArgumentOutOfRangeException("index");
		}
		// When full, the list is copied around the gap into the new array in one pass. An index
		// equal to count appends.
		if (count == items.Length) {
			Guid[] newitems = new Guid[Math.Max(items.Length + 4, (int)(items.Length * 1.5))];
			if (index > 0) {
				Array.Copy(items, 0, newitems, 0, index);
			}
			newitems[index] = value;
			if (index < count) {
				Array.Copy(items, index, newitems, index + 1, count - index);
			}
			items = newitems;
			++count;
		} else {
			Array.Copy(items, index, items, index + 1, count - index);
			items[index] = value;
			++count;
		}
	}

	public void Remove(Guid value, bool removeall) {
		// Repeats the search from the start until none remain.
		if (removeall) {
			while (true) {
				int index = this.IndexOf(value);
				if (index != -1) {
					this.RemoveAt(index);
				} else {
					break;
				}
			}
		} else {
			this.Remove(value);
		}
	}

	public void Remove(Guid value) {
		if (isreadonly) {
			throw new NotSupportedException("Collection is read-only.");
		}
		int index = this.IndexOf(value);
		if (index >= 0) {
			RemoveAt(index);
		}
	}
	
	public void RemoveAt(int index) {
		if (isreadonly) {
			throw new NotSupportedException("Collection is read-only.");
		}
		if (index < 0 || index >= count) {
			throw new ArgumentOutOfRangeException("index");
		}
		--count;
		// Shrinks, for example, length 12 with count dropping to 7 (below 8) to a new array of 8,
		// never below 4. It copies around the removed slot.
		if (count < (int)(items.Length / 1.5)) {
			Guid[] newitems = new Guid[Math.Max(4, (int)(items.Length / 1.5))];
			if (index > 0) {
				Array.Copy(items, 0, newitems, 0, index);
			}
			Array.Copy(items, index + 1, newitems, index, count - index);
			items = newitems;
		} else {
			Array.Copy(items, index + 1, items, index, count - index);
		}
	}

	/// <summary>
	/// The capacity becomes exactly Count, possibly 0.
	/// </summary>
	public void TrimToSize() {
		if (isreadonly) {
			throw new NotSupportedException("Collection is read-only.");
		}
		if (count < items.Length) {
			items = this.ToArray();
		}
	}

	public Guid[] ToArray() {
		if (isreadonly) {
			return wrapped.ToArray();
		} else {
			Guid[] array = new Guid[count];
			Array.Copy(items, 0, array, 0, count);
			return array;
		}
	}
	
	public void AddRange(ICollection range) {
		if (isreadonly) {
			throw new NotSupportedException("Collection is read-only.");
		}
		if (count + range.Count > items.Length) {
			// The new size is the larger of the size that is needed and 1.5 times the current
			// capacity.
			Guid[] newitems = new Guid[Math.Max(count + range.Count, (int)(items.Length * 1.5))];
			Array.Copy(items, 0, newitems, 0, count);
			items = newitems;
		}
		range.CopyTo(items, count);
		count += range.Count;
	}
	
	public int Capacity {
		get {
			if (isreadonly) {
				return wrapped.Capacity;
			} else {
				return items.Length;
			}
		}
		set {
			if (isreadonly) {
				throw new NotSupportedException("Collection is read-only.");
			}
			if (value < count) {
				throw new ArgumentOutOfRangeException("value");
			}
			Guid[] newitems = new Guid[value];
			Array.Copy(items, 0, newitems, 0, count);
			items = newitems;
		}
	}
	
	/// <summary>
	/// Returns an independent writable copy of the range, not a view.
	/// </summary>
	public GuidCollection GetRange(int index, int count) {
		if (isreadonly) {
			return wrapped.GetRange(index, count);
		} else {
			if (index < 0) {
				throw new ArgumentOutOfRangeException("index");
			}
			if (count < 0) {
				throw new ArgumentOutOfRangeException("count");
			}
			if (index + count > this.count) {
				throw new ArgumentException("Parameters index and count do not denote a valid range of element in the current GuidCollection.");
			}
			GuidCollection target = new GuidCollection();
			target.items = new Guid[count];
			target.count = count;
			Array.Copy(this.items, index, target.items, 0, count);
			return target;
		}
	}

	public void InsertRange(int index, ICollection c) {
		if (isreadonly) {
			throw new NotSupportedException("Collection is read-only.");
		} else {
			if (index < 0 || index > count) {
				throw new ArgumentOutOfRangeException("index");
			}
			if (count + c.Count > items.Length) {
				// Grows by at least c.Count, then fills the gap and the moved tail in the new
				// array.
				Guid[] newitems = new Guid[Math.Max(items.Length + c.Count, (int)(items.Length * 1.5))];
				if (index > 0) {
					Array.Copy(items, 0, newitems, 0, index);
				}
				c.CopyTo(newitems, index);
				if (index < count) {
					Array.Copy(items, index, newitems, index + c.Count, count - index);
				}
				items = newitems;
				count += c.Count;
			} else {
				Array.Copy(items, index, items, index + c.Count, count - index);
				c.CopyTo(items, index);
				count += c.Count;
			}
		}
	}

	/// <summary>
	/// A shared read-only empty list. Writes to it throw.
	/// </summary>
	public static readonly GuidCollection Empty = new GuidCollection(0).ReadOnly();
	
	/// <summary>
	/// Calling it on a view returns that same view.
	/// </summary>
	public GuidCollection ReadOnly() {
		if (isreadonly) {
			return this;
		} else {
			return new GuidCollection(this);
		}
	}

	/// <summary>
	/// Same result as the union operator.
	/// </summary>
	public static GuidCollection operator +(GuidCollection a, GuidCollection b) {
		return a | b;
	}

	/// <summary>
	/// Symmetric difference. For example, {A,B} and {B,C} give {A,C}.
	/// </summary>
	public static GuidCollection operator ^(GuidCollection a, GuidCollection b) {
		return (a - b) | (b - a);
	}

	/// <summary>
	/// Keeps a's order and drops duplicates, even duplicates within a.
	/// </summary>
	public static GuidCollection operator &(GuidCollection a, GuidCollection b) {
		if (null == a) {
			a = GuidCollection.Empty;
		}
		if (null == b) {
			b = GuidCollection.Empty;
		}
		GuidCollection result = new GuidCollection(Math.Min(a.Count, b.Count));
		for (int i = 0; i < a.Count; i++) {
			Guid t = a[i];
			if (!result.Contains(t) && b.Contains(t)) {
				result.Add(t);
			}
		}
		return result;
	}

	/// <summary>
	/// a's distinct items come first, followed by b's items that are not already present.
	/// </summary>
	public static GuidCollection operator |(GuidCollection a, GuidCollection b) {
		if (null == a) {
			a = GuidCollection.Empty;
		}
		if (null == b) {
			b = GuidCollection.Empty;
		}
		GuidCollection result = new GuidCollection(a.Count + b.Count);
		for (int i = 0; i < a.Count; i++) {
			Guid t = a[i];
			if (!result.Contains(t)) {
				result.Add(t);
			}
		}
		for (int i = 0; i < b.Count; i++) {
			Guid t = b[i];
			if (!result.Contains(t)) {
				result.Add(t);
			}
		}
		return result;
	}

	/// <summary>
	/// Items of a not in b, kept in a's order with duplicates dropped.
	/// </summary>
	public static GuidCollection operator -(GuidCollection a, GuidCollection b) {
		if (null == a) {
			a = GuidCollection.Empty;
		}
		if (null == b) {
			b = GuidCollection.Empty;
		}
		GuidCollection result = new GuidCollection(a.Count);
		for (int i = 0; i < a.Count; i++) {
			Guid t = a[i];
			if (!result.Contains(t) && !b.Contains(t)) {
				result.Add(t);
			}
		}
		return result;
	}

	/// <summary>
	/// An empty b means no filter and returns a copy of a, duplicates included. Otherwise it
	/// intersects. For example, {A,B} with {} gives {A,B}, and {A,B} with {B} gives {B}.
	/// </summary>
	public static GuidCollection operator *(GuidCollection a, GuidCollection b) {
		if (null == a) {
			a = GuidCollection.Empty;
		}
		if (null == b) {
			b = GuidCollection.Empty;
		}
		if (0 == b.Count) {
			return a.Clone() as GuidCollection;
		} else {
			return a & b;
		}
	}
}
}
