/*
 * Provides two generic buffers. Ringbuffer is a fixed circular queue that drops its oldest item
 * when a write arrives while it is full. FlatBuffer is a linear array with a tail (start of unread
 * data) and a head (end of data). Callers either Append or write straight into Data at FreeIndex
 * and commit with AddData, then read from DataIndex and release items with Consume. Space freed in
 * front of the tail is only reused after Compact shifts the unread data to the front.
 */
using System;

namespace MiriTor.Utilities
{
	public class Ringbuffer<T>
	{
		// Supports the following: No watermarking
		private int readIndex  = 0;
		private int writeIndex = 0;
		private T[] buffer     = null;
		private readonly int size;
		
		public Ringbuffer(int sz)
		{
			// One spare slot keeps full distinct from empty, since equal indices mean empty: sz 3
			// gives size 4, which holds at most 3 items.
			size = sz + 1;
			buffer = new T[size];
		}
		~Ringbuffer()
		{
        	Clear();
		}
		public void Clear()
		{
			readIndex = writeIndex = 0;
			for(int i = 0; i < size; i++)
				buffer[i] = default(T);
		}
		public bool IsEmpty { get { return readIndex == writeIndex; } }
		
		public void Write(T item)
		{
			buffer[writeIndex]  = item;
			// When the write index catches up with the read index, the oldest item is dropped;
			// with capacity 3, a fourth Write discards the first item.
			writeIndex          = (writeIndex + 1) % size; 
	        if (writeIndex == readIndex)
	        	readIndex = (readIndex + 1) % size;
		}
		public T Read()
		{
			if (writeIndex == readIndex)
          		throw new System.InvalidOperationException("Buffer is empty");
			T rc = buffer[readIndex];
			readIndex           = (readIndex + 1) % size;
			return rc;
		}
		public T Peek()
		{
			if (writeIndex == readIndex)
          		throw new System.InvalidOperationException("Buffer is empty");
			return buffer[readIndex];
		}
		public T Get(int index)
		{
			if (index >= Count)
          		throw new System.InvalidOperationException("Index out of range");
			int ind = (readIndex + index) % size;
			return buffer[ind];
		}
		public T[] CopyToArray()
		{
			int cnt = Count;
			T[] rc = new T[cnt];
			for(int i = 0; i < cnt; i++)	
			{
				int ind = (readIndex + i) % size;
				rc[i] = buffer[ind];
			}
			return rc;
		}
		public int Count
		{
			// Adding size keeps the result non-negative after a wrap: with size 4, write 1 and
			// read 3, (1-3+4)%4 = 2.
			get { return (writeIndex - readIndex + size) % size; }
		}
	}
}

namespace MiriTor.Utilities
{
	public class FlatBuffer<T>
	{
		private T[] buffer;
		private int head =0;
		private int tail =0;

		public FlatBuffer(int bufferSize)
		{
			buffer = new T[bufferSize];
		}
		public int Size
		{
			get { return buffer.Length; }
		}
		public int Count
		{
			get { return head - tail; }
		}
		public int FreeSpace
		{
			// Counts only the room after head; space before the tail stays unusable until Compact.
			get { return buffer.Length - head; }
		}
		public int FreeableSpace
		{
			// Room available after a Compact.
			get { return buffer.Length - this.Count; }
		}
		public bool IsEmpty
		{
			get { return head == tail; }
		}
		public T[] Data
		{
			get { return buffer; }
		}
		public int FreeIndex
		{
			get { return head; }
		}
		public int DataIndex
		{
			get { return tail; }
		}
		public void Resize(int newSize)
		{
			if( newSize < this.Count )
				throw new System.InvalidOperationException("New size > Count");
			// Compacting first moves the unread data to index 0, so shrinking the array keeps it.
			this.Compact();
			System.Array.Resize(ref buffer, newSize);
		}
		public int Compact()
		{
			// Shifts unread items to the front, resets the tail to 0 and sets the head to the
			// count, then returns the free room.
			int cnt = head - tail;
			if( (cnt > 0) && (tail > 0))
				System.Array.Copy(buffer, tail, buffer, 0, cnt);
			tail = 0;
			head = cnt;
			return buffer.Length - cnt;
		}
		public void Clear()
		{
            head = 0;
            tail = 0;
		}
		public void Consume(int sz)
		{
			if( sz < 0 )
				throw new System.InvalidOperationException("Consume < 0");
			if( sz > this.Count )
				throw new System.InvalidOperationException("Consume > Count");
			tail += sz;
		}
		public void Append(T[] data, int start, int length)
		{
			// Compact runs only when the room after head is too small. For example, with size 10,
			// tail 4, head 9 and length 8: FreeSpace is 1, and Compact leaves only 5 free, so the
			// call throws.
			if( (length > FreeSpace) && (length > Compact()) )
				throw new System.InvalidOperationException("AddData > FreeSpace");
			System.Array.Copy(data, start, buffer, head, length);
			head += length;
		}
		public void Append(T[] data)
		{
			Append(data,0,data.Length);
		}
		/// <summary>
		/// Commits items that the caller has already written into Data starting at FreeIndex.
		/// </summary>
		public void AddData(int sz)
		{
			if( sz > FreeSpace )
				throw new System.InvalidOperationException("AddData > FreeSpace");
			head += sz;
		}
	}
}
