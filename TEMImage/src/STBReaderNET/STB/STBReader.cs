/*
 * Extends BinaryReader with the STB-specific reads used by Header, Datastack and GPS:
 * length-prefixed strings, channel flags, float arrays and 16-bit chars. Each reader owns its own
 * ProtocolMessageCollection, which Header passes to the protocol parser and STBFile.Read hands
 * back to callers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using STBReaderNET.Protocol;

namespace STBReaderNET.STB {
    [Serializable]
    public class STBEndTagException : Exception {
        public STBEndTagException() { }
        public STBEndTagException(string message) : base(message) { }
        public STBEndTagException(string message, Exception inner) : base(message, inner) { }
    }
    public class STBReader : BinaryReader {
        private Stream _InputStream;
        private ProtocolMessageCollection _ProtocolMessages = new ProtocolMessageCollection();
        public ProtocolMessageCollection ProtocolMessages {
            get {
                return this._ProtocolMessages;
            }
        }

        /// <summary>
        /// Opens the file read-only; the reader closes it when disposed.
        /// </summary>
        public STBReader(string input_file) : this(File.OpenRead(input_file)) { }

        public STBReader(Stream input_stream) : base(input_stream) {
            this._InputStream = input_stream;
        }
        public override string ReadString() {
            // The uint32 prefix counts chars decoded with the reader's encoding, UTF-8 by default,
            // not bytes.
            uint length = ReadUInt32();
            if (length == 0) {
                return string.Empty;
            }
            var builder = new StringBuilder();
            // Reads in chunks of at most 4096 chars, looping because Read may return fewer than
            // requested: a length of 5000 reads 4096 and then 904.
            char[] buffer = new char[(int)Math.Min(length, 4096u)];
            uint remaining = length;
            while (remaining > 0) {
                int read = Read(buffer, 0, (int)Math.Min(remaining, (uint)buffer.Length));
                if (read <= 0) {
                    throw new EndOfStreamException();
                }
                builder.Append(buffer, 0, read);
                remaining -= (uint)read;
            }
            return builder.ToString();
        }
        public Datastack ReadDatastack(int major_file_version, int minor_file_version, uint save_stack_type) {
            return new Datastack(this, major_file_version, minor_file_version, save_stack_type);
        }
        /// <summary>
        /// An endless read loop that ends quietly at the first exception, including end of stream
        /// and an end tag mismatch.
        /// </summary>
        public IEnumerable<Datastack> ReadDatastacks(int major_file_version, int minor_file_version, uint save_stack_type) {
            Datastack datastack;
            while (true) {
                datastack = null;
                try {
                    datastack = new Datastack(this, major_file_version, minor_file_version, save_stack_type);
                }
                catch {
                    yield break;
                }
                if (datastack == null)
                    continue;

                yield return datastack;
            }
        }
        public Datastack.ChannelID ReadChannelID() {
            return this.ReadBoolean() ? Datastack.ChannelID.B : Datastack.ChannelID.A;
        }
        public float[] ReadSingles(int count) {
            if (count < 0 || count > int.MaxValue / 4) {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            // On seekable streams a count larger than the bytes left fails here, before a large
            // array is allocated; count 1000 needs 4000 remaining bytes.
            if (BaseStream.CanSeek && (long)count * 4 > BaseStream.Length - BaseStream.Position) {
                throw new EndOfStreamException();
            }
            var bytes = ReadBytes(count * 4);
            var output = new float[count];
            // Copies the raw bytes into floats in the machine's byte order.
            Buffer.BlockCopy(bytes, 0, output, 0, bytes.Length);
            return output;
        }
        /// <summary>
        /// Reads an unsigned 16-bit value, so codes of 0x8000 and
        /// above are read as well.
        /// </summary>
        public char Read16BitChar() {
            // Counterpart of STBWriter.Write16BitChar, used for pre-4 TxRx and hemisphere fields.
            return Convert.ToChar(ReadUInt16());
        }
    }
}
