using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Lucene.Net.Store;

namespace MailSeek.Core.Indexing;

/// <summary>
/// A Lucene <c>BaseDirectory</c> that encrypts index files at rest.
///
/// Each file is its inner file with a random 16-byte nonce placed at the front;
/// the rest is plaintext XORed with an AES-256-CTR keystream starting at the nonce.
/// XOR keeps ciphertext the same size, so the length arithmetic is the prefix and
/// nothing else. A file shorter than the nonce fails in OpenInput. The marker file
/// is left out of listings.
/// </summary>
public sealed class EncryptedDirectory : BaseDirectory
{
    public const int NonceBytes = 16;
    public const string Marker = "allmailfound.enc";

    private readonly Lucene.Net.Store.Directory _inner;
    private readonly byte[] _key;

    public EncryptedDirectory(Lucene.Net.Store.Directory inner, byte[] key)
    {
        // The array is held by reference, and each new Cipher reads it when it is created.
        if (key.Length != 32) throw new ArgumentException("A 256-bit key is required.", nameof(key));
        _inner = inner;
        _key = key;
    }

    public Lucene.Net.Store.Directory Inner => _inner;

    public override string[] ListAll()
        => _inner.ListAll().Where(n => n != Marker).ToArray();

    [Obsolete("Lucene marks this obsolete; the inner directory decides.")]
    public override bool FileExists(string name) => _inner.FileExists(name);

    public override void DeleteFile(string name) => _inner.DeleteFile(name);

    /// <summary>
    /// Max keeps a file shorter than the nonce from reporting a negative length.
    /// </summary>
    public override long FileLength(string name) => Math.Max(0, _inner.FileLength(name) - NonceBytes);

    public override IndexOutput CreateOutput(string name, IOContext context)
    {
        var inner = _inner.CreateOutput(name, context);
        // A fresh random nonce per file stops files under the same key from sharing a keystream.
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(NonceBytes);
        inner.WriteBytes(nonce, 0, nonce.Length);
        return new Output(inner, new Cipher(_key, nonce));
    }

    public override void Sync(System.Collections.Generic.ICollection<string> names) => _inner.Sync(names);

    public override IndexInput OpenInput(string name, IOContext context)
    {
        var inner = _inner.OpenInput(name, context);
        // At least NonceBytes are needed to read the nonce back.
        if (inner.Length < NonceBytes)
        {
            inner.Dispose();
            throw new IOException(name + " is too short to be an encrypted index file.");
        }

        var nonce = new byte[NonceBytes];
        inner.Seek(0);
        // This leaves the inner cursor at NonceBytes, which matches plaintext position 0 for the
        // new Input.
        inner.ReadBytes(nonce, 0, NonceBytes);
        return new Input(inner, new Cipher(_key, nonce), name, context);
    }

    public override Lucene.Net.Store.Lock MakeLock(string name) => _inner.MakeLock(name);
    public override void ClearLock(string name) => _inner.ClearLock(name);
    public override void SetLockFactory(LockFactory lockFactory) => _inner.SetLockFactory(lockFactory);
    public override LockFactory LockFactory => _inner.LockFactory;
    public override string GetLockID() => _inner.GetLockID();

    protected override void Dispose(bool disposing)
    {
        // The compare-and-set keeps a repeated Dispose from disposing the inner directory twice.
        if (disposing && CompareAndSetIsOpen(true, false))
        {
            _inner.Dispose();
        }
    }

    public override string ToString() => "Encrypted(" + _inner + ")";

    /// <summary>
    /// AES-256-CTR. The keystream is a block counter encrypted under ECB, so
    /// keystream N can be produced independently of every other: a reader can
    /// start anywhere without stepping through the blocks before it.
    /// </summary>
    private sealed class Cipher : IDisposable
    {
        private const int Block = 16;
        private const int ChunkBlocks = 256;

        private readonly byte[] _nonce;
        private readonly Aes _aes;
        private readonly ICryptoTransform _ecb;
        private readonly byte[] _counters = new byte[ChunkBlocks * Block];
        private readonly byte[] _keystream = new byte[ChunkBlocks * Block];
        private readonly object _gate = new();

        public Cipher(byte[] key, byte[] nonce)
        {
            _nonce = nonce;
            _aes = Aes.Create();
            _aes.Key = key;
            _aes.Mode = CipherMode.ECB;
            _aes.Padding = PaddingMode.None;
            _ecb = _aes.CreateEncryptor();
        }

        /// <summary>
        /// Encrypt or decrypt <paramref name="len"/> bytes of
        /// <paramref name="buffer"/> in place, where the first byte sits at
        /// absolute keystream position <paramref name="pos"/>. XOR is its own
        /// inverse, so there is no separate decrypt path.
        /// </summary>
        public void Apply(byte[] buffer, int offset, int len, long pos)
        {
            // Example: pos 37 gives block 2 and skip 5, so the first 5 keystream bytes of that
            // block are not used.
            long block = pos / Block;
            int skip = (int)(pos % Block);
            int done = 0;

            lock (_gate) // the ECB encryptor is stateful and shared by the clones
            {
                while (done < len)
                {
                    // Rounds up to whole blocks, capped at 256 blocks (4096 bytes) per pass.
                    // Continuing the example, skip 5 and 100 bytes give (5+100+15)/16 = 7 blocks.
                    int blocks = Math.Min(ChunkBlocks, (skip + (len - done) + Block - 1) / Block);
                    for (int i = 0; i < blocks; i++)
                    {
                        WriteCounter(_counters.AsSpan(i * Block, Block), block + i);
                    }

                    // ECB with no padding needs whole blocks; blocks * Block is always a multiple
                    // of 16.
                    _ecb.TransformBlock(_counters, 0, blocks * Block, _keystream, 0);

                    // Only the first pass loses skip bytes. In the example, n = min(100, 112-5) =
                    // 100, so one pass is enough.
                    int n = Math.Min(len - done, blocks * Block - skip);
                    Xor(buffer.AsSpan(offset + done, n), _keystream.AsSpan(skip, n));

                    done += n;
                    block += blocks;
                    // Every pass after the first starts on a block boundary.
                    skip = 0;
                }
            }
        }

        private static void Xor(Span<byte> data, ReadOnlySpan<byte> keystream)
        {
            int i = 0;
            if (System.Numerics.Vector.IsHardwareAccelerated)
            {
                // Whole vector widths go first; the scalar loop below handles the remainder.
                int width = System.Numerics.Vector<byte>.Count;
                for (; i + width <= data.Length; i += width)
                {
                    (new System.Numerics.Vector<byte>(data.Slice(i, width))
                        ^ new System.Numerics.Vector<byte>(keystream.Slice(i, width)))
                        .CopyTo(data.Slice(i, width));
                }
            }

            for (; i < data.Length; i++) data[i] ^= keystream[i];
        }

        // The nonce with 64 bits of block number added in, carrying through it.
        // 64 bits of counter is more than any index file can need.
        private void WriteCounter(Span<byte> target, long blockNumber)
        {
            _nonce.AsSpan().CopyTo(target);
            var add = (ulong)blockNumber;
            // Stops as soon as nothing is left to add, including pending carries, which are folded
            // into add.
            for (int i = NonceBytes - 1; i >= 0 && add != 0; i--)
            {
                // Adds the block number big-endian from the last byte; a carry out of byte 0 is
                // dropped, so the counter wraps modulo 2^128. For example, a last nonce byte of
                // 0xFF plus block 1 becomes 0x00 and carries 1 into byte 14.
                var sum = target[i] + (add & 0xFF);
                target[i] = (byte)sum;
                add = (add >> 8) + (sum >> 8);
            }
        }

        public void Dispose()
        {
            _ecb.Dispose();
            _aes.Dispose();
        }
    }

    private sealed class Output : BufferedIndexOutput
    {
        private readonly IndexOutput _inner;
        private readonly Cipher _cipher;
        private long _pos;
        private long _written;
        private byte[] _scratch = new byte[8192];

        public Output(IndexOutput inner, Cipher cipher) : base(8192)
        {
            _inner = inner;
            _cipher = cipher;
        }

        protected override void FlushBuffer(byte[] b, int offset, int len)
        {
            if (_scratch.Length < len) _scratch = new byte[Math.Max(len, _scratch.Length * 2)];

            // Encrypts a copy, so the buffer the base class owns keeps its plaintext.
            Buffer.BlockCopy(b, offset, _scratch, 0, len);
            _cipher.Apply(_scratch, 0, len, _pos);
            _inner.WriteBytes(_scratch, 0, len);

            _pos += len;
            // Keeps the furthest end written, so Length stays right after a seek back.
            if (_pos > _written) _written = _pos;
        }

        public override long Length => Math.Max(Position, _written);

        [Obsolete("Lucene marks this obsolete; kept for callers that still seek.")]
        public override void Seek(long pos)
        {
            base.Seek(pos);
            // Inner offsets are plaintext offsets shifted past the nonce.
            _inner.Seek(pos + NonceBytes);
            _pos = pos;
        }

        public override void Flush()
        {
            base.Flush();
            _inner.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                _inner.Dispose();
                _cipher.Dispose();
            }
        }
    }

    private sealed class Input : BufferedIndexInput
    {
        private IndexInput _inner;   // rewrapped per clone in Lucene's own pattern
        private readonly Cipher _cipher;  // shared; only disposed on the root
        private readonly long _length;
        private long _pos;

        public Input(IndexInput inner, Cipher cipher, string name, IOContext context)
            : base("Encrypted(" + name + ")", context)
        {
            _inner = inner;
            _cipher = cipher;
            // Reported length excludes the nonce, matching FileLength.
            _length = inner.Length - NonceBytes;
        }

        protected override void ReadInternal(byte[] b, int offset, int length)
        {
            _inner.ReadBytes(b, offset, length);
            // _pos is still the position of b[offset], so the keystream lines up before the cursor
            // moves on.
            _cipher.Apply(b, offset, length, _pos);
            _pos += length;
        }

        protected override void SeekInternal(long pos)
        {
            _pos = pos;
            // The nonce prefix is skipped here, so _pos and the inner cursor stay NonceBytes
            // apart.
            _inner.Seek(pos + NonceBytes);
        }

        public override long Length => _length;

        private bool _isClone;

        // Each clone gets its own inner input, because the read cursor lives on
        // the inner input. The cipher keeps no position between calls, so it is shared.
        public override object Clone()
        {
            var copy = (Input)base.Clone();
            copy._inner = (IndexInput)_inner.Clone();
            copy._isClone = true;
            return copy;
        }

        // Only the root releases the cipher; the clones share it.
        protected override void Dispose(bool disposing)
        {
            // A finalizer call releases nothing.
            if (!disposing) return;
            _inner.Dispose();
            if (!_isClone) _cipher.Dispose();
        }
    }
}
