using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ZentaRia.Data
{
	/// <summary>
	/// Represents an <see cref="System.Collections.Generic.IEnumerable&lt;T&gt;">IEnumerable</see> list of objects that its elements are returned in the format of a page.
	/// </summary>
	/// <typeparam name="T">Type of objects that will be paginated.</typeparam>
	public class ObjectPager<T> : IEnumerable<T>, IObjectPager
	{
		/// <summary>
		/// Holds one page of items plus the total item count. Enumerating it yields only the page.
		/// </summary>
		private int _count;
		private int _pageSize;
		private T[] _result;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectPager&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="result">The array of objects of type <typeparamref name="T"/> corresponding to the selected page.</param>
		/// <param name="count">The total number of items.</param>
		/// <param name="pageSize">Size of the page.</param>
		public ObjectPager(T[] result, int count, int pageSize)
		{
			_result = result;
			_pageSize = pageSize;
			_count = count;
		}
		
		/// <summary>
		/// Gets the total number of items.
		/// </summary>
		/// <value>The total number of items.</value>
		public int Count
		{
			get { return _count; }
		}
		
		/// <summary>
		/// Gets the size of each page.
		/// </summary>
		/// <value>The size of each page.</value>
		public int PageSize
		{
			get { return _pageSize; }
		}
		
		/// <summary>
		/// Gets the array of objects of type <typeparamref name="T"/> corresponding to the current page.
		/// </summary>
		/// <value>The result.</value>
		public T[] Result
		{
			get { return _result; }
		}
		
		/// <summary>
		/// Gets the total pages.
		/// </summary>
		/// <value>The total pages.</value>
		public int TotalPages
		{
			// Ceiling of count / pageSize. For example, 25 items with size 10 give floor(24 / 10)
			// + 1 = 3, and 0 items give floor(-0.1) + 1 = 0. A pageSize of 0 makes Convert.ToInt32
			// throw OverflowException.
			get { return Convert.ToInt32(Math.Floor((double)(_count - 1) / _pageSize)) + 1; }
		}
	
		/// <summary>
		/// Gets the page of items in the specified list.
		/// </summary>
		/// <param name="source">The source of items.</param>
		/// <param name="pageNumber">The page number to retrive.</param>
		/// <param name="pageSize">Size of the page.</param>
		/// <returns>
		/// A <see cref="ObjectPager&lt;T&gt;"/> containing the items for the selected page based on the specified list of items.
		/// </returns>
		public static ObjectPager<T> GetPage(T[] source, int pageNumber, int pageSize)
		{
			List<T> listPage = new List<T>();
			// pageNumber is 1-based, so page 3 with size 10 starts at index 20. A pageNumber below
			// 1 gives a negative start, and the array indexer throws.
			int start = (pageNumber * pageSize) - pageSize;
	
			// The loop stops at the end of the array. The last page may be short, and a page past
			// the end is empty.
			for (int i = start; (i < (start + pageSize)) & (i < source.Length); i++)
				listPage.Add(source[i]);
	
			// Count is the length of the whole source, not of the page.
			return new ObjectPager<T>(listPage.ToArray(), source.Length, pageSize);
		}
		
		#region IEnumerable<T> Members
		
		/// <summary>
		/// Returns an enumerator to iterate through a collection.
		/// </summary>
		/// <returns>
		/// An iterator to the first element in the collection.
		/// </returns>
		public IEnumerator<T> GetEnumerator()
		{
			return ((IEnumerable<T>)_result).GetEnumerator();
		}
		
		#endregion
		
		#region IEnumerable Members
		
		/// <summary>
		/// Returns an enumerator to iterate through a collection.
		/// </summary>
		/// <returns>
		/// An iterator to the first element in the collection.
		/// </returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return _result.GetEnumerator();
		}
	
		#endregion	
	}
}
