using System.IO;

namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// A stream over another that leaves the other open when it is closed, so that a reader or
	/// writer can be disposed of without ending the connection beneath it.
	/// </summary>
	internal sealed class NonClosingStream : Stream
	{
		Stream _inner;

		public NonClosingStream(Stream inner)
		{
			_inner = inner;
		}

		public override bool CanRead { get { return _inner.CanRead; } }
		public override bool CanSeek { get { return _inner.CanSeek; } }
		public override bool CanWrite { get { return _inner.CanWrite; } }
		public override long Length { get { return _inner.Length; } }
		public override long Position { get { return _inner.Position; } set { _inner.Position = value; } }

		public override void Flush() { _inner.Flush(); }
		public override int Read(byte[] buffer, int offset, int count) { return _inner.Read(buffer, offset, count); }
		public override long Seek(long offset, SeekOrigin origin) { return _inner.Seek(offset, origin); }
		public override void SetLength(long value) { _inner.SetLength(value); }
		public override void Write(byte[] buffer, int offset, int count) { _inner.Write(buffer, offset, count); }
	}
}
