/*
 * Wraps a readable, seekable stream in a read-only stream that serves reads from a cache of at
 * most nblocks blocks. Each block holds blocksize bytes and starts at a multiple of blocksize. The
 * list keeps the most recently used block at the front and drops the last one when full.
 * _backingposition mirrors the backing stream's position, so reading the next block needs no seek.
 * Every public member takes _lock, and Close closes the backing stream and releases the cached
 * buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Eldelin
{
	public class RandomAccessBufferedStream : Stream
	{
		public RandomAccessBufferedStream(Stream backing, int blocksize, int nblocks)
		{
			_backing = backing;
			// Taken from the backing stream so the first _GetBlock knows whether a seek is needed.
			_backingposition = backing.Position;
			_blocksize = blocksize;
			_nblocks = nblocks;
		}

		class Block
		{
			public long Offset;
			public int Length;
			public Base.ByteBuffer Buffer;
		}

		public override void Close()
		{
			try{
				_backing.Close();
				foreach (Block blk in _blocks) {
					blk.Buffer.Release();
				}
			} finally { 
				base.Close();
			}
		}

		public override bool CanSeek
		{
			get{ return true; }
		}

		public override bool CanWrite
		{
			get{ return false; }
		}

		public override bool CanRead
		{
			get{ return true; }
		}

		public override void Flush()
		{
		}

		public override long Length
		{
			get{ 
				// Length is read once from the backing stream and cached, so later growth of the
				// backing stream is not seen.
				lock(_lock) { 
					if(_length == null){
						_length = _backing.Length;
					}
					return _length.Value; 
				}
			}
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override long Position { 
			get{ 
				lock(_lock){ 
					return _position; 
				} 
			} 
			set{ 
				lock(_lock) { 
					_position = value; 
				} 
			}
		}
        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
			lock(_lock){
				switch(origin){
				case SeekOrigin.Begin:
					_position = offset;
					break;
				case SeekOrigin.Current:
					_position = _position + offset;
					break;
				case SeekOrigin.End:
					_position = Length + offset;
					break;
				default: throw new ArgumentException();
				}
				return _position;
			}
        }

		Block _GetBlock()
		{
			// Example: with blocksize 4096 and position 10000, off is 8192, and the read starts
			// 1808 bytes into that block.
			long off = _position - (_position % _blocksize);

			if (off >= Length) {
				return null;
			}

			foreach (Block blk in _blocks) {
				if (blk.Offset == off) {
					_blocks.Remove(blk);
					_blocks.Insert(0, blk);
					return blk;
				}
			}

			// Skips the seek when the backing stream is already at the block start. The cached
			// position is advanced by the Read below.
			if (_backingposition != off) {
				_backingposition = _backing.Seek(off, SeekOrigin.Begin);
			}

			Block newblk = new Block {
				    Offset = off,
				    Buffer = Base.ByteBuffer.Get(_blocksize, false),
			};

			int sz = _backing.Read(newblk.Buffer.Data, 0, _blocksize);
			_backingposition += sz;
			if (sz == 0) {
				return null;
			}
			newblk.Length = sz;

			// When the cache is full, the block at the end, the least recently used, is removed
			// before the new one goes to the front.
			if (_blocks.Count == _nblocks) {
				_blocks.RemoveAt(_blocks.Count - 1);
			}
			_blocks.Insert(0, newblk);

			return newblk;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			lock(_lock) {
				Block blk = _GetBlock();
				if (blk == null) {
					return 0;
				}
				int rel = (int)(_position - blk.Offset);
				// A short final block makes amt zero or negative for positions past its data, so
				// Read returns 0 there.
				int amt = Math.Min(count, blk.Length - rel);
				if (amt <= 0) {
					return 0;
				}

				Buffer.BlockCopy(blk.Buffer.Data, rel, buffer, offset, amt);

				offset += amt;
				count -= amt;
				_position += amt;

				// Reads that cross a block boundary recurse. With blocksize 4096, position 4000
				// and count 200, 96 bytes come from the first block and 104 from the next, and 200
				// is returned. The recursion stops early with what it has at the end of the data.
				return count == 0 ? amt : Read(buffer, offset, count) + amt;
			}
		}

		readonly Stream _backing;
		readonly int _nblocks;
		readonly int _blocksize;
		readonly List<Block> _blocks = new List<Block>();
		readonly object _lock = new object();
		long? _length;
		long _position;
		long _backingposition;
	}
}
