/*
 * A seekable read/write stream over one rented byte block, which the pool grows when writes or
 * seeks pass its end. Length and Position are tracked separately from the block's size, which is
 * usually larger. Every member throws ObjectDisposedException once Dispose has returned the block
 * and cleared Owner. GetBuffer copies the data into a separately pooled MemoryBuffer that outlives
 * the stream.
 */
using System;
using System.Buffers;
using System.IO;

namespace Platform.Memory
{
	public class MemoryPoolStream : Stream
	{
		private readonly IMemoryPool<byte> Pool;
		private IMemoryOwner<byte> Owner;

		public MemoryPoolStream(IMemoryPool<byte> pool)
		{
			Pool = pool;
			Owner = Pool.Get();
		}

        public override bool CanRead
		{
			get
			{
				if (Owner == null)
					throw new ObjectDisposedException(nameof(MemoryPoolStream));

				return true;
			}
		}

		public override bool CanSeek
		{
			get
			{
				if (Owner == null)
					throw new ObjectDisposedException(nameof(MemoryPoolStream));

				return true;
			}
		}

		public override bool CanWrite
		{
			get
			{
				if (Owner == null)
					throw new ObjectDisposedException(nameof(MemoryPoolStream));

				return true;
			}
		}

		public override long Length
		{
			get
			{
				if (Owner == null)
					throw new ObjectDisposedException(nameof(MemoryPoolStream));

				return _Length;
			}
		}

		public override long Position
		{
			get
			{
				if (Owner == null)
					throw new ObjectDisposedException(nameof(MemoryPoolStream));

				return _Position;
			}

			set
			{
				if (Owner == null)
					throw new ObjectDisposedException(nameof(MemoryPoolStream));

				if (value < 0)
					throw new ArgumentOutOfRangeException(nameof(value), "Position cannot be set before beginning of file");

				_Position = value;

				// Moving past the end extends Length and grows the block if needed. For example,
				// with Length 10, Seek(5, End) sets both Position and Length to 15.
				if (_Position > _Length)
					SetLength(_Position);
			}
		}

		private long _Length;
		private long _Position;

		public override void Flush()
		{
			if (Owner == null)
				throw new ObjectDisposedException(nameof(MemoryPoolStream));
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (Owner == null)
				throw new ObjectDisposedException(nameof(MemoryPoolStream));

			if (offset + count > buffer.Length)
				throw new ArgumentOutOfRangeException(nameof(offset));

			// Clamps the count to the bytes left between Position and Length, so a read at the end
			// returns 0.
			count = (int)Math.Min(count, Length - Position);

			Owner.Memory.Slice((int)Position, count).CopyTo(buffer.AsMemory().Slice(offset, count));

			Position += count;

			return count;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			if (Owner == null)
				throw new ObjectDisposedException(nameof(MemoryPoolStream));

			switch (origin)
			{
			case SeekOrigin.Begin:
				Position = offset;
				break;

			case SeekOrigin.End:
				Position = Length + offset;
				break;

			case SeekOrigin.Current:
				Position = Position + offset;
				break;
			}

			return Position;
		}

		public override void SetLength(long value)
		{
			if (Owner == null)
				throw new ObjectDisposedException(nameof(MemoryPoolStream));

			// Only growth touches the block; shrinking keeps the larger block and just lowers
			// Length.
			if (value > Owner.Memory.Length)
				Owner = Pool.Resize(Owner, (int)value);

			_Length = value;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (Owner == null)
				throw new ObjectDisposedException(nameof(MemoryPoolStream));

			if (offset + count > buffer.Length)
				throw new ArgumentOutOfRangeException(nameof(offset));

			// Length is raised to cover the write before any resize, so the resize asks for
			// exactly the new end.
			if (Position + count > _Length)
				_Length = Position + count;

			if (_Length > Owner.Memory.Length)
				Owner = Pool.Resize(Owner, (int)_Length);

			buffer.AsMemory().Slice(offset, count).CopyTo(Owner.Memory.Slice((int)Position, count));
			// Sets the field directly; going through Position would repeat the length check
			// already done above.
			_Position += count;
		}

		public MemoryBuffer<byte> GetBuffer()
		{
			if (Owner == null)
				throw new ObjectDisposedException(nameof(MemoryPoolStream));

			// Copies instead of sharing Owner, which Dispose returns to the pool; disposing the
			// returned buffer releases its own block.
			return new MemoryBuffer<byte>(Pool, Owner.Memory.Slice(0, (int)Length).Span);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			// Owner is cleared after it is returned, so a second Dispose does not return the block
			// twice.
			if (Owner != null)
			{
				Pool.Return(Owner);
				Owner = null;
			}
		}
	}
}
