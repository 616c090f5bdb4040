/*
 * Ties a Header to a sequence of Datastacks and offers reading, saving and merging of Tx and Rx
 * recordings. DatastackLoader pulls stacks from an open STBReader on demand, while
 * DatastackEnumerable wraps an existing sequence; both cache what they yielded once a full pass
 * ends. Reading a path loads every stack before the reader closes, but reading a stream stays
 * lazy, so that stream must remain open until the stacks are enumerated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using STBReaderNET.Protocol;
using FileReaderNET.STB;

namespace STBReaderNET.STB
{
    public class STBFile
    {
        public const int LATEST_SUPPORTED_MAJOR_VERSION = 4;
        public const int LATEST_SUPPORTED_MINOR_VERSION = 4;
        private Header _Header;
        private DatastackCollection _DatastackCollection;
        public IEnumerable<Datastack> Datastacks
        {
            get
            {
                return this._DatastackCollection.Datastacks;
            }
        }
        /// <summary>
        /// Builds a new list on each call, and for a lazy loader this reads the rest of the stream.
        /// </summary>
        public List<Datastack> AllDatastacks {
            get {
                return this._DatastackCollection.Datastacks.ToList();
            }
        }
        public Header Header
        {
            get
            {
                return _Header;
            }
        }

        /// <summary>
        /// The header must be read first: it consumes the bytes before the first stack and supplies
        /// the version and save stack type the loader needs.
        /// </summary>
        public STBFile(STBReader reader)
        {
            _Header = new Header(reader);
            _DatastackCollection = new DatastackLoader(reader, _Header.FileVersionMajor, _Header.FileVersionMinor, _Header.SaveStackType);
        }

        public STBFile(Header header, IEnumerable<Datastack> datastacks)
        {
            _Header = header;
            _DatastackCollection = new DatastackEnumerable(datastacks);
        }


        public static STBFile Read(string file_path, out ProtocolMessageCollection messages)
        {
            // This read all of the datastacks.
            using (var reader = new STBReader(file_path))
            {
                messages = reader.ProtocolMessages;
                var header = new Header(reader);
                var datastack_collection = new DatastackLoader(reader, header.FileVersionMajor, header.FileVersionMinor, header.SaveStackType).Datastacks;
                // We create the list here so that all of the datastacks have been read
                // Because a DatastackCollection is lazy i.e. we read after next() it created the list here.
                var datastacks = new List<Datastack>();
                // The reader is disposed at the end of the using block, so the lazy sequence is
                // drained into a list before then.
                foreach (var datastack in datastack_collection)
                {
                    datastacks.Add(datastack);
                }
                return new STBFile(header, datastacks);
            }
        }
        public static STBFile Read(string file_path)
        {
            return STBFile.Read(file_path, out _);
        }
        public static STBFile Read(Stream stream, out ProtocolMessageCollection messages)
        {
            // The reader is not disposed, because the returned STBFile still reads stacks from it
            // on enumeration.
            var reader = new STBReader(stream);
            messages = reader.ProtocolMessages;
            return new STBFile(reader);
        }
        public static STBFile Read(Stream stream)
        {
            return STBFile.Read(stream, out _);
        }

        public static void Write(string file_path, Header header, IEnumerable<Datastack> datastacks)
        {
            STBWriter.ToFile(file_path, header, datastacks);
        }

        public void Save(string file_path)
        {
            // For a file read from a stream, the stacks are read while they are being written.
            STBWriter.ToFile(file_path, Header, Datastacks);
        }

        public static STBFile Merge(string tx_file_path, string rx_file_path, bool throw_errors = true)
        {
            STBFile rx = STBFile.Read(rx_file_path);
            STBFile tx = STBFile.Read(tx_file_path);

            // An Rx start of 12:00:00.400 and a Tx start of 12:00:01.350 differ by 950 ms, within
            // the 1000 ms limit, so they match.
            double toleranceSeconds = 1.0; // Allow 1s for timestamp differences

            // Cache Tx datastacks as a list for efficient lookup
            var txList = tx.Datastacks.ToList();

            // Find the last Tx datastack's truncated time
            DateTime maxTxTime = txList.Count > 0 ? txList.Max(tx => TruncateToMilliseconds(tx.GPSStart.Time)) : DateTime.MinValue;

            // Filter Rx datastacks to include only those within the Tx time range and merge with matching Tx
            var mergedRx = rx.Datastacks
                .Where(rx => TruncateToMilliseconds(rx.GPSStart.Time) <= maxTxTime)
                .Select(rx =>
                {
                    // The Where above drops Rx stacks starting after the last Tx start; with no Tx
                    // stacks, maxTxTime is DateTime.MinValue and practically every Rx stack is
                    // dropped.
                    var rxTime = TruncateToMilliseconds(rx.GPSStart.Time);
                    // Takes the first Tx stack in file order with the same HighMoment flag and a
                    // start time within the tolerance, scanning txList for each Rx stack.
                    var match = txList.FirstOrDefault(tx =>
                        tx.HighMoment == rx.HighMoment &&
                        Math.Abs((TruncateToMilliseconds(tx.GPSStart.Time) - rxTime).TotalMilliseconds) <= toleranceSeconds * 1000);
                    // Without a match the Rx stack is merged with itself, keeping its readings and
                    // copying its GPSStart into GPSDevice1.
                    return Datastack.Merge(rx, match ?? rx, merge_gps: true);
                });

            // The query is deferred, so Datastack.Merge runs and the Rx stacks change only when
            // the result's stacks are enumerated; the merged file carries the Tx header.
            return new STBFile(tx.Header, mergedRx);
        }
        /// <summary>
        /// Integer division drops sub-millisecond ticks: 12,345,678 ticks becomes 12,340,000; the
        /// DateTimeKind is kept.
        /// </summary>
        private static DateTime TruncateToMilliseconds(DateTime dt) {
            // Truncate to millisecond precision by dividing by TimeSpan.TicksPerMillisecond
            long ticks = dt.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond;
            return new DateTime(ticks, dt.Kind);
        }
        public static void Merge(string tx_file_path, string rx_file_path, string out_path, bool throw_errors = true)
        {
            STBFile rx = STBFile.Read(rx_file_path);
            STBFile tx = STBFile.Read(tx_file_path);
            if (throw_errors == true)
            {
                // Only the protocol strings are compared; with throw_errors false the files are
                // merged regardless.
                if (rx.Header.ProtocolString != tx.Header.ProtocolString)
                {
                    throw new InvalidOperationException("Protocol strings do not match");
                }
            }

            // Stacks are paired by position, not by time, and Zip stops at the shorter sequence,
            // dropping extras; the output uses the Rx header.
            var datastacks = rx.Datastacks.Zip(tx.Datastacks)
                .Select(pair => Datastack.Merge(pair.Item1, pair.Item2, merge_gps: true));

            STBWriter.ToFile(out_path, rx.Header, datastacks);
        }


        public interface DatastackCollection
        {
            IEnumerable<Datastack> Datastacks { get; }
        }

        /// <summary>
        /// The first enumeration walks the caller's sequence and records each item, and only after
        /// a complete pass are later enumerations served from the recorded list.
        /// </summary>
        public class DatastackEnumerable : DatastackCollection
        {
            private List<Datastack> _LoadedDatastacks;
            private IEnumerable<Datastack> _Datastacks;
            private bool _Loaded;
            public DatastackEnumerable(IEnumerable<Datastack> datastacks)
            {
                _LoadedDatastacks = new();
                _Datastacks = datastacks;
            }
            public IEnumerable<Datastack> Datastacks
            {
                get
                {
                    if (_Loaded == true)
                    {
                        return _LoadedDatastacks;
                    }
                    else
                    {
                        return ReadDatastacks();
                    }
                }

            }
            private IEnumerable<Datastack> ReadDatastacks()
            {
                foreach (var item in _Datastacks)
                {
                    if (item is null)
                    {
                        // A null item ends the sequence; items after it are never yielded.
                        break;
                    }
                    else
                    {
                        _LoadedDatastacks.Add(item);
                        yield return item;
                    }
                }
                _Loaded = true;
            }

        }
        /// <summary>
        /// Reads stacks from an STBReader positioned just past the header, one per MoveNext,
        /// stopping at the first read that throws.
        /// </summary>
        public class DatastackLoader : DatastackCollection
        {
            private List<Datastack> _LoadedList;
            private STBReader _Reader;
            private bool _Loaded;
            private int _Position = -1;
            private int _MajorVersion;
            private int _MinorVersion;
            private uint _SaveStackType;
            public IEnumerable<Datastack> Datastacks
            {
                get
                {
                    if (_Loaded == true)
                    {
                        return _LoadedList;
                    }
                    else
                    {
                        // An enumeration started before loading completes continues from the
                        // reader's current position, since the stream is not rewound.
                        return ReadDatastacks();
                    }
                }
            }

            public DatastackLoader(STBReader reader, int major_file_version, int minor_file_version, uint save_stack_type)
            {
                _Reader = reader;
                _LoadedList = new List<Datastack>();
                this._MajorVersion = major_file_version;
                this._MinorVersion = minor_file_version;
                this._SaveStackType = save_stack_type;
            }
            private IEnumerable<Datastack>? ReadDatastacks()
            {
                while (!_Loaded)
                {
                    Datastack? datastack = null;
                    try
                    {
                        datastack = _Reader.ReadDatastack(_MajorVersion, _MinorVersion, _SaveStackType);
                    }
                    catch (Exception)
                    {
                        // Any exception, whether a clean end of stream, a bad end tag or a
                        // truncated stack, ends the sequence silently and marks loading complete,
                        // so later enumerations return the cached list.
                        _Loaded = true;
                        yield break;
                    }

                    if (datastack != null)
                    {
                        _LoadedList.Add(datastack);
                        yield return datastack;
                    }
                }
            }
        }
    }
}
