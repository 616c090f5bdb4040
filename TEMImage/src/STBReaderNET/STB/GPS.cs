/*
 * Reads and writes one GPS fix inside a stack record, with time encoding, coordinate width and
 * trailing satellite fields chosen by file version and by whether the block is a stack's start
 * block. The constructor accepts older layouts, while Write produces only version 4 and later.
 */
using System;
using FileReaderNET.STB;

namespace STBReaderNET.STB {
    public class GPS {
        public DateTime Time;
        public float Speed;
        public float COG;
        public bool Lock;
        public byte Mode;
        public double Latitude;
        public double Longitude;
        public float Altitude;
        public byte Satelites;
        public byte Quality;

        private char? NS;
        private char? EW;


        public GPS(STBReader reader, int major_file_version, int minor_file_version, bool is_start = true) {
            if (major_file_version < 4) {
                // Before version 4 the time is a double count of days from 1899-12-30 UTC, so 1.5
                // gives 1899-12-31 12:00.
                Time = new DateTime(1899, 12, 30, 0, 0, 0, DateTimeKind.Utc).AddDays(reader.ReadDouble());
            }
            else {
                // From version 4 the time is a uint64 count of microseconds since the Unix epoch.
                Time = DateTime.UnixEpoch.AddMicroseconds(reader.ReadUInt64());
            }
            Speed = reader.ReadSingle();
            COG = reader.ReadSingle();
            Lock = reader.ReadBoolean();
            Mode = reader.ReadByte();
            if (major_file_version < 4) {
                // Pre-4 blocks hold two 16-bit hemisphere characters instead of numeric
                // coordinates, so Latitude and Longitude stay 0.
                NS = reader.Read16BitChar();
                EW = reader.Read16BitChar();
            }
            else if (major_file_version < 4 || major_file_version == 4 && minor_file_version < 1) {
                Latitude = reader.ReadSingle();
                Longitude = reader.ReadSingle();
            }
            else {
                Latitude = reader.ReadDouble();
                Longitude = reader.ReadDouble();
            }
            Altitude = reader.ReadSingle();

            // Before 4.3 a start block ends after the altitude, and only non-start blocks carry
            // satellite count and quality.
            if (major_file_version < 4 || (major_file_version == 4 && minor_file_version < 3)) {
                if (is_start) {
                    return;
                }
                Satelites = reader.ReadByte();
                Quality = reader.ReadByte();
            }
            else {
                Satelites = reader.ReadByte();
                Quality = reader.ReadByte();
            }
        }
        /// <summary>
        /// Writes float latitude and longitude for 4.0 and doubles for 4.1+. Versions below
        /// 4 cannot be reproduced.
        /// </summary>
        public void Write(STBWriter writer, int major_file_version, int minor_file_version, bool is_start = true) {
            if (major_file_version < 4) {
                throw new UnsupportedVersionException($"Unsupported version: {major_file_version}, requires atleast 4.0 or higher");
            }
            var timeDiff = this.Time - DateTime.UnixEpoch;
            // Casting TotalMicroseconds to UInt64 drops any fraction, so sub-microsecond ticks are
            // lost on a round trip.
            writer.Write((UInt64)timeDiff.TotalMicroseconds);
            writer.Write(Speed);
            writer.Write(COG);
            writer.Write(Lock);
            writer.Write(Mode);
            if (major_file_version == 4 && minor_file_version < 1) {
                writer.Write((float)Latitude);
                writer.Write((float)Longitude);
            }
            else {
                writer.Write(Latitude);
                writer.Write(Longitude);
            }
            writer.Write(Altitude);

            if (major_file_version < 4 || (major_file_version == 4 && minor_file_version < 3)) {
                if (is_start) {
                    return;
                }
                writer.Write(Satelites);
                writer.Write(Quality);
            }
            else {
                writer.Write(Satelites);
                writer.Write(Quality);
            }
        }

    }
}
