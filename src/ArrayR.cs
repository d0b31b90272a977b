using System;
using System.Collections;
using System.Collections.Generic;

namespace Domino
{
	/// <summary>
	/// Resizable array. The first constructor argument is the initial Count: that many default
	/// slots exist at once and are assigned by index. Increment is the growth step; 0 still grows.
	/// </summary>
	internal class ArrayR<T> : IEnumerable<T>
	{
		T[] items;
		int count;
		int increment;

		public ArrayR(int initialCapacity, int increment)
		{
			this.increment = increment;
			items = new T[Math.Max(initialCapacity, Math.Max(increment, 1))];
			count = initialCapacity;
		}

		public ArrayR(int initialCapacity) : this(initialCapacity, 8)
		{
		}

		public int Count { get { return count; } }

		public int Increment { get { return increment; } }

		public T LastElement { get { return this[count - 1]; } }

		public T this[int index]
		{
			get
			{
				if (index < 0 || index >= count)
					throw new ArgumentOutOfRangeException("index");
				return items[index];
			}
			set
			{
				if (index < 0 || index >= count)
					throw new ArgumentOutOfRangeException("index");
				items[index] = value;
			}
		}

		void Grow(int needed)
		{
			if (needed <= items.Length)
				return;
			int size = items.Length + Math.Max(increment, 1);
			Array.Resize(ref items, Math.Max(size, needed));
		}

		public void Add(T item)
		{
			Grow(count + 1);
			items[count++] = item;
		}

		/// <summary>Inserts item at index (index == Count appends); the rest shift up.</summary>
		public void Insert(T item, int index)
		{
			if (index < 0 || index > count)
				throw new ArgumentOutOfRangeException("index");
			Grow(count + 1);
			Array.Copy(items, index, items, index + 1, count - index);
			items[index] = item;
			count++;
		}

		/// <summary>Removes the element at index, keeping the order of the rest.</summary>
		public void RemAt(int index)
		{
			if (index < 0 || index >= count)
				throw new ArgumentOutOfRangeException("index");
			count--;
			Array.Copy(items, index + 1, items, index, count - index);
			items[count] = default(T);
		}

		/// <summary>Removes the elements 0..index inclusive and shifts the rest down.</summary>
		public void RemUntil(int index)
		{
			int n = index + 1;
			Array.Copy(items, n, items, 0, count - n);
			Array.Clear(items, count - n, n);
			count -= n;
		}

		/// <summary>Removes the last n elements.</summary>
		public void RemLast(int n)
		{
			Resize(count - n);
		}

		/// <summary>Moves the last element into index and drops the last slot (order not kept).</summary>
		public void ReplaceWithLast(int index)
		{
			items[index] = items[count - 1];
			count--;
			items[count] = default(T);
		}

		/// <summary>Index of the first element equal to item, or -1.</summary>
		public int FindByValue(T item)
		{
			EqualityComparer<T> comparer = EqualityComparer<T>.Default;
			for (int i = 0; i < count; i++)
				if (comparer.Equals(items[i], item))
					return i;
			return -1;
		}

		public void Clear()
		{
			Resize(0);
		}

		/// <summary>Sets Count: truncates, or pads with default values.</summary>
		public void Resize(int newSize)
		{
			Grow(newSize);
			if (newSize < count)
				Array.Clear(items, newSize, count - newSize);
			count = newSize;
		}

		public IEnumerator<T> GetEnumerator()
		{
			for (int i = 0; i < count; i++)
				yield return items[i];
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
