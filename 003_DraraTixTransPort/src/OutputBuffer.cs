using System;
using System.Runtime.CompilerServices;
using System.Collections;

namespace DraraTix.TransPort
{
	#region OutputBuffer
	
	/// <summary>
	/// FIFO of outgoing blocks. Write and Read lock the instance, so one thread can queue while
	/// another sends.
	/// </summary>
	internal class OutputBuffer : IDisposable
	{
		internal Queue outQueue = new Queue();	
		
		private int _Size = 0;
		public void Dispose()
		{
			outQueue.Clear();
		}

		public bool HasData
		{
			get
			{
				return outQueue.Count > 0;
			}
		}
		public int Size
		{
			get
			{
				return _Size;
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public  PutNotifyResult Write(byte[] block)
		{			
			//A block with length of zero will not be sent.
			if (block.Length > 0)
			{
				// Each block gets its own result object, which is signalled once the last byte of
				// that block has been read.
				PutNotifyResult result = new PutNotifyResult();
				DynamicByteArray buffer = new DynamicByteArray(block, result);
				outQueue.Enqueue (buffer);
				_Size += block.Length;
				return result;
			}
			// An empty block is never queued and the caller gets no result to wait on.
			return null;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public byte[] Read(int num)
		{
			if (outQueue.Count == 0)
			{
				return new byte[0]; //we dont have anything to send.
			}

			// A block may be read across several calls: a 10-byte block read 4 at a time yields 4,
			// 4 and 2 bytes.
			byte[] bytes;
			//if we can read the entire requested bytes or we copied the last block to our buffer
			if (((DynamicByteArray)outQueue.Peek()).Read(num, out bytes))
			{
				// Only a fully read block leaves the queue and is signalled; a partly read one
				// stays at the head with its position advanced.
				DynamicByteArray array = (DynamicByteArray) outQueue.Dequeue();
				array.NotifySent();
			}
			_Size -= bytes.Length;
			
			return bytes;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Flush()
		{
			if (outQueue != null)
				outQueue.Clear();
			_Size = 0;
		}
		#region DynamicByteArray

		/// <summary>
		/// Class representing a dynamic byte array, that will dequeue once the full block has been read.
		/// </summary>
		private class DynamicByteArray
		{
			private byte[] bytes;
			private int head = 0;

			private PutNotifyResult notifyResult = null;
			
			public DynamicByteArray (byte[] Bytes, PutNotifyResult putNotifyResult)
			{
				this.bytes = Bytes;
				this.head = 0;
				this.notifyResult = putNotifyResult;
			}


			/// <summary>
			/// Size of remaining data to be sent.
			/// </summary>
			public int Size
			{
				get
				{
					return bytes.Length - head;
				}
			}

			public bool NotifySent()
			{

				// Signals only when the result carries an event; otherwise returns false and
				// nothing is marked completed.
				if (notifyResult._ResetEvent != null)
				{
					notifyResult._IsCompleted = true;
					notifyResult._ResetEvent.Set();
					return true;
				}
				return false;
			}

			/// <summary>
			/// Try to read some bytes from this block.
			/// </summary>
			/// <param name="num">The desired number of bytes to read</param>
			/// <param name="Bytes">An output byte array. This will contain the amount of bytes successfully read.</param>
			/// <returns>True if all the bytes specified has been successfully copied. (depleted)</returns>
			public bool Read (int num, out byte[] Bytes)
			{
				// num is capped at the bytes remaining, so the returned array may be shorter than
				// requested.
				if (num >= Size)
					num = Size; //yes we copy as much as we can
			
				Bytes = new byte[num];

				Array.Copy(bytes, head, Bytes, 0, num);
				head +=num;

				//return true if we depleted this buffer
				return head == bytes.Length;
			}
		}

		#endregion
	}
	#endregion
}
