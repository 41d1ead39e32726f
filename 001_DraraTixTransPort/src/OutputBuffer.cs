/*
 * FIFO queue of outgoing byte blocks. Write enqueues a block and hands back its PutNotifyResult.
 * Read takes bytes from the front block only, dequeues it once drained and signals that result.
 * Size counts unread bytes, and the three mutators lock on the instance.
 */
using System;
using System.Collections;
using _TransPort.Native;

namespace DraraTix.TransPort
{
	internal class OutputBuffer : IDisposable
	{

		internal Queue outQueue = new Queue();

		#region IDisposable Members

			public void Dispose()
			{
				outQueue.Clear();
			}

		#endregion

		public bool HasData
		{
			get
			{
				return (outQueue.Count > 0);
			}
		}

		/// <summary>
		/// Write adds each block's length, Read subtracts the bytes it returns, and Flush resets
		/// this to 0.
		/// </summary>
		int _Size = 0;
		public int Size
		{
			get
			{
				return _Size;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public PutNotifyResult Write(byte[] block)
		{
			// An empty block is not queued and yields null, leaving nothing to wait on.
			if (block.Length > 0)
			{
				PutNotifyResult result = new PutNotifyResult();
				DynamicByteArray item = new DynamicByteArray(block, result);
				outQueue.Enqueue(item);
				_Size += block.Length;
				return result;
			}

			return null;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public byte[] Read(int num)
		{
			if (outQueue.Count == 0)
				return new byte[0];

			byte[] bestEffort;

			// A read never spans blocks: with 3 bytes left in the front block and num 10, it
			// returns 3 bytes and dequeues that block.
			bool completed = ((DynamicByteArray)outQueue.Peek()).Read(num, out bestEffort);
			_Size -= bestEffort.Length;

			if (completed)
			{
				DynamicByteArray sent = (DynamicByteArray)outQueue.Dequeue();

				sent.NotifySent();
			}
			

			return bestEffort;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void Flush()
		{
			if (outQueue != null)
			{
				// Blocks dropped here are never passed to NotifySent.
				outQueue.Clear();
				_Size = 0;
			}
		}

		class DynamicByteArray
		{
			private byte[] bytes;
			private int head = 0;
			private PutNotifyResult notifyResult = null;

			public DynamicByteArray (byte[] Bytes, PutNotifyResult putNotifyResult)
			{
				bytes = Bytes;
				head = 0;
				notifyResult = putNotifyResult;
			}

			public int Size
			{
				get
				{
					return bytes.Length - head;
				}
			}

			public bool NotifySent()
			{
				// Signals only when the result carries a reset event, and reports whether it did.
				if (notifyResult._ResetEvent != null)
				{
					notifyResult._IsCompleted = true;
					notifyResult._ResetEvent.Set();
					return true;
				}
				else
					return false;
			}

			public bool Read (int num, out byte[] Bytes)
			{
				// With 5 bytes, head 2 and num 4, Size is 3, so 3 bytes are copied, head becomes 5
				// and true is returned.
				if (num >= Size)
				{
					
				num = Size;
			    }

				Bytes = new byte[num];
				Array.Copy(bytes, head, Bytes, 0, num);
				head += num;

				return (head == bytes.Length);
			}		
		}
	}
}
