/*
 * A list of LogTargetReference items kept in the base collection's storage, with typed accessors
 * and a copy method.
 */
using System.Collections;
using System;
using RALLAVIO.Common;

namespace RALLAVIO.Logging
{
	[Serializable]
	public class LogTargetCollection : TypedCollectionBase, ICloneable
	{
		protected override bool IsValidItemType(object item)
		{
			return (item is LogTargetReference);
		}


		public new LogTargetReference this[int index] 
		{
			get{ return (LogTargetReference) m_items[index]; }
			set{ m_items[index] = value; }
		}

		public void Insert(int index, LogTargetReference value) 
		{ 
			m_items.Insert(index, value); 
		}
		
		public void Remove(LogTargetReference value) 
		{ 
			m_items.Remove(value); 
		}
		
		public bool Contains(LogTargetReference value) 
		{ 
			return m_items.Contains(value); 
		}
		
		public int IndexOf(LogTargetReference value) 
		{ 
			return m_items.IndexOf(value); 
		}
		
		public int Add(LogTargetReference value) 
		{ 
			return m_items.Add(value); 
		}

		object ICloneable.Clone()
		{
			return Clone();
		}

		/// <summary>
		/// ArrayList.Clone copies only the list. The clone can gain or lose items on its own, but
		/// both lists share the same reference objects.
		/// </summary>
		public LogTargetCollection Clone()
		{
			LogTargetCollection clone = new LogTargetCollection();
			clone.m_items = (ArrayList) m_items.Clone();
			return clone;
		}
	}
}
