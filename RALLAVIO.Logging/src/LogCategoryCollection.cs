/*
 * An ArrayList-backed collection meant for ILogCategory items, with a typed indexer, insert,
 * remove, search and add. Clone copies the list but not the categories, so both collections share
 * the same category objects.
 */
using System;
using System.Collections;
using RALLAVIO.Common;

namespace RALLAVIO.Logging
{
	/// <summary>
	/// Summary description for LogCategoryCollection.
	/// </summary>
	[Serializable()]
	public class LogCategoryCollection
		: TypedCollectionBase, ICloneable
	{
		#region Methods
		/// <summary>
		/// Accepts any ILogCategory implementation; null fails the is test and is rejected.
		/// </summary>
		protected override bool IsValidItemType(object item)
		{
			if (item is ILogCategory)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		#endregion

		#region Indexer
		public ILogCategory this[int index]
		{
			get
			{
				return (ILogCategory)m_items[index];
			}
			set
			{
				m_items[index] = value;
			}
		}
		#endregion

		#region Reegular methods
		public void Insert(int index, ILogCategory value)
		{
			m_items.Insert(index, value);
		}
		public void Remove(ILogCategory value)
		{
			m_items.Remove(value);
		}
		public bool Contains(ILogCategory value)
		{
			return m_items.Contains(value);
		}
		public int IndexOf(ILogCategory value)
		{
			return m_items.IndexOf(value);
		}
		public int Add(ILogCategory value)
		{
			return m_items.Add(value);
		}
		#endregion


		#region ICloneable Members

		object System.ICloneable.Clone()
		{
			return Clone();
		}

		public LogCategoryCollection Clone()
		{
			LogCategoryCollection coll = new LogCategoryCollection();
			// ArrayList.Clone is shallow: both lists hold the same categories, but adding or
			// removing in one leaves the other unchanged.
			coll.m_items = (ArrayList)m_items.Clone();
			return coll;
		}
		#endregion
	}

}
