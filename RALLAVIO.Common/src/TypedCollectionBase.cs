/*
 * Base for collections that accept only items of types a subclass allows, backed by a single
 * ArrayList. Each IList member that takes an object first rejects null with ArgumentNullException
 * and then asks IsValidItemType, throwing ArgumentException for a refused type. Lookups with a
 * wrong type therefore throw instead of returning false or -1. Those members are explicit, so they
 * are reachable only through an IList reference. RemoveAt, Clear, Count, CopyTo and enumeration go
 * straight to m_items with no checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Summary description for TypedCollectionBase.
	/// </summary>
	[Serializable]
	public abstract class TypedCollectionBase : IList
	{
		// for our internal use
		public ArrayList m_items = new ArrayList();

		/// <summary>
		/// Subclasses decide which items may enter. It is called with a non-null value on every
		/// add, insert, set, remove and lookup.
		/// </summary>
		protected abstract bool IsValidItemType(object item);

		#region Additional list attributes and methods

		public bool IsReadOnly
		{
			get { return m_items.IsReadOnly; }
		}

		/// <summary>
		/// An index outside 0..Count-1 throws ArgumentOutOfRangeException from ArrayList. Setting
		/// an accepted item replaces the old one in place without changing Count.
		/// </summary>
		object IList.this[int index]
		{
			get
			{ 
				return m_items[index]; 
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value", "Collection does not accept null members");
				}

				if (IsValidItemType(value))
				{
					m_items[index] = value;
				}
				else
				{
					throw new ArgumentException(String.Format("Collection \"{0}\" cannot contain objects of the type \"{1}\"",
						this.GetType().Name, value.GetType().Name));
				}
			}
		 }

		public void RemoveAt(int index)
		{
			m_items.RemoveAt(index);
		}
		
		void IList.Insert(int index, object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value", "Collection does not accept null members");
			}

			if (IsValidItemType(value))
			{
				m_items.Insert(index, value);
			}
			else
			{
				throw new ArgumentException(String.Format("Collection \"{0}\" cannot contain objects of the type \"{1}\"",
					this.GetType().Name, value.GetType().Name));
			}
		}

		/// <summary>
		/// Removes only the first equal item. An accepted item that is not present leaves the list
		/// unchanged.
		/// </summary>
		void IList.Remove(object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value", "Collection does not accept null members");
			}

			if (IsValidItemType(value))
			{
				m_items.Remove(value);
			}
			else
			{
				throw new ArgumentException(String.Format("Collection \"{0}\" cannot contain objects of the type \"{1}\"",
					this.GetType().Name, value.GetType().Name));
			}
		}
		
		bool IList.Contains(object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value", "Collection does not accept null members");
			}
			
			if (IsValidItemType(value))
			{
				return m_items.Contains(value);			
			}
			else
			{
				throw new ArgumentException(String.Format("Collection \"{0}\" cannot contain objects of the type \"{1}\"",
					this.GetType().Name, value.GetType().Name));
			}
		}
			
		public void Clear()
		{
			m_items.Clear();
		}

		
		int IList.IndexOf(object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value", "Collection does not accept null members");
			}
			
			if (IsValidItemType(value))
			{
				return m_items.IndexOf(value);
			}
			else
			{
				throw new ArgumentException(String.Format("Collection \"{0}\" cannot contain objects of the type \"{1}\"",
					this.GetType().Name, value.GetType().Name));
			}
		}
		

		/// <summary>
		/// Returns the index where the item landed, which is the Count before the add.
		/// </summary>
		int IList.Add(object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value", "Collection does not accept null members");
			}

			if (IsValidItemType(value))
			{
				return m_items.Add(value);
			}
			else
			{
				throw new ArgumentException(String.Format("Collection \"{0}\" cannot contain objects of the type \"{1}\"",
					this.GetType().Name, value.GetType().Name));
			}
		}
		
		#endregion

		#region ICollection members

		public bool IsFixedSize
		{
			get { return m_items.IsFixedSize; }
		}

		public bool IsSynchronized
		{
			get { return m_items.IsSynchronized; }
		}

		public int Count
		{
			get { return m_items.Count; }
		}

		/// <summary>
		/// Copies the items in list order starting at array[index], so the array needs room for
		/// Count elements from there.
		/// </summary>
		public void CopyTo(Array array , int index)
		{
			m_items.CopyTo(array, index);
		}

		public object SyncRoot
		{
			get { return m_items.SyncRoot; }
		}
		#endregion

		#region IEnumerable members

		/// <summary>
		/// The ArrayList enumerator throws InvalidOperationException if the list changes during
		/// enumeration.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return this.m_items.GetEnumerator();
		}
		#endregion
	}
}
