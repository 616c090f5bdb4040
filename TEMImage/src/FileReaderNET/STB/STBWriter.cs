/*
 * Serializes STB data as little-endian binary: ToFile and ToStream write the Header and then each
 * Datastack. Those Write methods call back into the helpers here, so every field lands in the
 * layout that STBReader and the Datastack and GPS constructors read back. The header's
 * SaveStackType and version go to every stack because they decide which optional fields it
 * contains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using STBReaderNET.STB;

namespace FileReaderNET.STB
{
    public class STBWriter : BinaryWriter
    {
        public STBWriter(Stream output) : base(output)
        {
        }

        /// <summary>
        /// Prefixes the UTF-8 bytes with their count as a 4-byte int, the uint32 prefix
        /// STBReader.ReadString consumes; an empty string writes only a zero prefix.
        /// </summary>
        public void WriteString(string value)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(value);
            Write(bytes.Length);
            Write(bytes);
        }

        /// <summary>
        /// Stores the char's UTF-16 code unit as two bytes, the form Read16BitChar reads back.
        /// </summary>
        public void Write16BitChar(char value)
        {
            Write((UInt16)value);
        }

        public void WriteInt(int value)
        {
            Write(value);
        }

        public void WriteFloat(float value)
        {
            Write(value);
        }

        public void WriteDatastacks(IEnumerable<Datastack> datastacks, uint save_stack_type, int major_file_version, int minor_file_version)
        {
            foreach (var datastack in datastacks)
            {
                // Null entries are skipped and leave no bytes and no end tag in the output.
                if (datastack is not null)
                {
                    datastack.Write(this, save_stack_type, major_file_version, minor_file_version);
                }
            }
        }
        /// <summary>
        /// One boolean byte, 1 for channel B and 0 for A, matching ReadChannelID.
        /// </summary>
        public void WriteChannelID(Datastack.ChannelID channelID)
        {
            Write(channelID == Datastack.ChannelID.B);
        }

        public void WriteFloats(float[] values)
        {
            foreach (var value in values)
            {
                Write(value);
            }
        }

        /// <summary>
        /// Each char goes through the writer's default UTF-8 encoding as one byte, giving the
        /// eight-byte tag the reader checks after every stack.
        /// </summary>
        public void WriteEndTag()
        {
            Write('$');
            Write('$');
            Write('$');
            Write('$');
            Write('$');
            Write('$');
            Write('$');
            Write('$');
        }


        public static void ToFile(string path, Header header, IEnumerable<Datastack> datastacks)
        {
            // FileMode.Create overwrites an existing file; disposing the writer and stream flushes
            // and closes it.
            using (var file_stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                using (var writer = new STBWriter(file_stream))
                {
                    header.Write(writer);
                    writer.WriteDatastacks(datastacks, header.SaveStackType, header.FileVersionMajor, header.FileVersionMinor);
                }
            }
        }

        public static void ToStream(Stream output, Header header, IEnumerable<Datastack> datastacks)
        {
            // The writer is not disposed, so the caller's stream stays open; Header.Write and
            // Datastack.Write flush after each block.
            var writer = new STBWriter(output);
            header.Write(writer);
            writer.WriteDatastacks(datastacks, header.SaveStackType, header.FileVersionMajor, header.FileVersionMinor);
        }
    }
    [Serializable]
    public class UnsupportedVersionException : Exception
    {
        public UnsupportedVersionException() { }
        public UnsupportedVersionException(string message) : base(message) { }
        public UnsupportedVersionException(string message, Exception inner) : base(message, inner) { }
    }

}
