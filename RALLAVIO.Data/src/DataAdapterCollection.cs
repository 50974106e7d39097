/*
 * Keeps IDbDataAdapter objects in the list inherited from TypedCollectionBase and gives typed
 * access to it; each typed member passes straight to that list, and Clone builds a second
 * collection over a copy of it.
 */
using System;
using System.Collections;
using System.Data;
using RALLAVIO.Common;

namespace RALLAVIO.Data {
	/// <summary>
	/// Represents a typed collection of <see cref="IDbDataAdapter"/> objects.
	/// </summary>
	[Serializable]
	public class DataAdapterCollection : TypedCollectionBase, ICloneable {
		/// <summary>
		/// Returns false for null and for any object that does not implement IDbDataAdapter.
		/// </summary>
		protected override bool IsValidItemType(object item) {
			return item is IDbDataAdapter;
		}

		public IDbDataAdapter this[int index] {
			get { return (IDbDataAdapter)m_items[index]; }
			set { m_items[index] = value; }
		}
		public void Insert(int index, IDbDataAdapter value) { m_items.Insert(index, value); }
		public void Remove(IDbDataAdapter value) { m_items.Remove(value); }
		public bool Contains(IDbDataAdapter value) { return m_items.Contains(value); }
		public int IndexOf(IDbDataAdapter value) { return m_items.IndexOf(value); }
		public int Add(IDbDataAdapter value) { return m_items.Add(value); }
		object ICloneable.Clone() { return Clone(); }
		public DataAdapterCollection Clone() {
			DataAdapterCollection tmp = new DataAdapterCollection();
			// ArrayList.Clone is shallow, so both collections share the same adapter objects while
			// later adds or removes stay separate.
			tmp.m_items = (ArrayList)(m_items.Clone());
			return tmp;
		}
	}
}
