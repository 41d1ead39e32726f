/*
 * Queues byte blocks for sending and hands them out in pieces of a requested size, keeping a
 * running count of unsent bytes. Write, Read and Flush are synchronized on the instance.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace DraraTix.TransPort {
	internal class OutputBuffer : IDisposable {
		internal Queue outQueue = new Queue();
		private int _Size = 0;
		private class DynamicByteArray {
			private byte[] bytes;
			private int head = 0;
			private PutNotifyResult notifyResult = null;
			public DynamicByteArray(byte[] Bytes, PutNotifyResult putNotifyResult) {
				bytes = Bytes;
				head = 0;
				notifyResult = putNotifyResult;
			}
			public int Size {
				get {
					return bytes.Length - head;
				}
			}

			/// <summary>
			/// When the result has no event, nothing is marked complete and false is returned.
			/// </summary>
			public bool NotifySent() {
				if(notifyResult._ResetEvent != null) {
					notifyResult._IsCompleted = true;
					notifyResult._ResetEvent.Set();
					return true;
				}
				return false;
			}

			/// <summary>
			/// Clamps num to the bytes left; a 10-byte block read with num 4 three times yields 4,
			/// 4 and 2 bytes, and only the last call returns true.
			/// </summary>
			public bool Read(int num, out byte[] Bytes) {
				if(num >= Size) {
					num = Size;
				}
				Bytes = new byte[num];
				Array.Copy(bytes, head, Bytes, 0, num);
				head += num;
				return head == bytes.Length;  // return whether we can dequeue
			}
		}
		
		#region IDisposable Members

		public void Dispose() {
			outQueue.Clear();
		}

		#endregion
		
		public bool HasData {
			get {
				return outQueue.Count > 0;
			}
		}
		public int Size {
			get {
				return _Size;
			}
		}

		[MethodImplAttribute(MethodImplOptions.Synchronized)]
		public PutNotifyResult Write(byte[] block) {
			// An empty block is not queued and yields null instead of a result.
			if(block.Length > 0) {
				PutNotifyResult ret = new PutNotifyResult();
				DynamicByteArray d = new DynamicByteArray(block, ret);
				outQueue.Enqueue(d);
				_Size += block.Length;
				return ret;
			}
			return null;
		}
		[MethodImplAttribute(MethodImplOptions.Synchronized)]
		public byte[] Read(int num) {
			if(outQueue.Count == 0) {
				return new byte[0];
			}

			byte[] bytes; 
            // A read never spans two blocks: asking for 100 bytes while the front block has 3 left
            // returns only those 3.
            bool finished = ((DynamicByteArray) outQueue.Peek()).Read(num, out bytes);
            _Size -= bytes.Length;
            if (finished)
            {
                // A block leaves the queue only once fully read, and only then is its result
                // signalled.
                DynamicByteArray d = (DynamicByteArray) outQueue.Dequeue();
                d.NotifySent();
            }
			return bytes;
		}

		/// <summary>
		/// Synchronized like Read, and discarded blocks never have their results signalled, so their
		/// waiters are not woken.
		/// </summary>
		[MethodImplAttribute(MethodImplOptions.Synchronized)]
		public void Flush() {
            if (outQueue != null)
                outQueue.Clear();
            _Size = 0;
		}

	}
}
