using System;
using System.Collections;
using System.Collections.Generic;

namespace SharpDropBoxClient
{
	/// <summary>
	/// <para>Weakly typed JSON array: a list of <see cref="Object"/> items. User code should not
	/// have to use this type explicitly, unless casting or checking the result of deserialization.</para>
	/// </summary>
	public sealed class JsonArray : IList<Object>
	{
		#region Public (and other visible) Properties

		#region IList<object> Members

		public int IndexOf(object item)
		{
			return members.IndexOf(item);
		}

		public void Insert(int index, object item)
		{
			members.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			members.RemoveAt(index);
		}

		public object this[int index]
		{
			get
			{
				return members[index];
			}
			set
			{
				members[index] = value;
			}
		}

		#endregion

		#region ICollection<object> Members

		public void Add(object item)
		{
			members.Add(item);
		}

		public void Clear()
		{
			members.Clear();
		}

		public bool Contains(object item)
		{
			return members.Contains(item);
		}

		public void CopyTo(object[] array, int arrayIndex)
		{
			members.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get
			{
				return members.Count;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public bool Remove(object item)
		{
			return members.Remove(item);
		}

		#endregion

		#region IEnumerable<object> Members

		/// <summary>
		/// Enumerators come from the inner List, so changing the array during enumeration throws as
		/// List&lt;T&gt; does.
		/// </summary>
		public IEnumerator<object> GetEnumerator()
		{
			return members.GetEnumerator();
		}

		#endregion

		#endregion

		#region Constructor(s)

		/// <summary>
		/// <para>Default constructor. Just sets up the <see cref="List{T}"/> that stores the
		/// actual underlying items.</para>
		/// </summary>
		public JsonArray()
		{
			members = new List<Object>();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return members.GetEnumerator();
		}

		#endregion

		#region Invariants and Assertions

		private void InvarientObject()
		{
		}
		#endregion

		/// <summary>
		/// Every member delegates here, so index errors and null items behave as in List&lt;T&gt;.
		/// Assigned only in the constructor, so it is never null.
		/// </summary>
		private List<Object> members;
	}
}
