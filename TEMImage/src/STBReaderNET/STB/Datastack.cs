/*
 * Reads and writes one stack record of transmitter and receiver readings, GPS snapshots and gate
 * data, closed by an eight-byte '$$$$$$$$' tag. Its layout depends on the file version and on the
 * decimal digits of the header's save stack type. The constructor and Write walk the same field
 * sequence in the same order and must change together, each delegating its position blocks to GPS.
 * Merge copies Tx-side readings from a Tx stack into an Rx stack for STBFile's merge functions.
 */
using System;
using System.Collections.Generic;
using FileReaderNET.STB;

namespace STBReaderNET.STB {
    public class Datastack {

        public enum ChannelID : byte {
            A = 0,
            B = 1
        }
        public bool HighMoment;
        public ChannelID Channel;
        public uint NGates;
        public uint NTaperedGates;
        public uint NTransients;
        public bool TxOn;
        public float RxBatteryVoltage;
        public GPS GPSStart;
        public GPS GPSStop;
        public GPS GPSDevice1;
        public GPS GPSDevice2;

        public double AuxDevice1_Value1; // Ground voltage level
        public double AuxDevice1_Value2; //Ground power in Watt
        public double AuxDevice2_Value1; // Rx battery voltage change
        public double AuxDevice2_Value2; // Rx coil current

        /// <summary>
        /// Keyed auxiliary readings used from file version 4.5; versions 4.3 and 4.4 use the four
        /// AuxDevice fields above instead.
        /// </summary>
        public Dictionary<string, double> AuxDevice1Values = new();

        public Dictionary<string, double> AuxDevice2Values = new();

        public uint SampleCounter;
        public byte[] TxTemp;
        public float TxRegOutVolt;  // 48V supply (Main) of the 24V supply
        public float TxHPInVolt;    // High Power Transistor IN
        public float TxLPInVolt;    // Low power transistor IN, the 24V supply
        public float TxCurrent;     // Total current used with a built-in Shunt (Low power transistor IN * Current)
        public uint TransientCount;
        public float[] TaperedData;
        public float[] TaperedSTD;
        public float[] Non_TaperedData;
        public float[] Non_TaperedSTD;

        public Datastack(STBReader reader, int major_file_version, int minor_file_version, uint save_stack_type) {
            HighMoment = reader.ReadBoolean();
            Channel = reader.ReadChannelID();
            // save_stack_type is read as a set of decimal digits: 23 means types 2 and 3, so
            // NGates is read and then NTaperedGates.
            if (UIntContains(save_stack_type, 1) || UIntContains(save_stack_type, 2)) {
                NGates = reader.ReadUInt32();
            }
            if (UIntContains(save_stack_type, 3)) {
                NTaperedGates = reader.ReadUInt32();
            }
            NTransients = reader.ReadUInt32();
            // Files before major version 4 carry one extra uint32 when type 1 is combined with 2
            // or 3, as in type 12 or 13; it is read and discarded.
            if (!CheckVersion(major_file_version,4)) {
                if (UIntContains(save_stack_type, 1)) {
                    if (UIntContains(save_stack_type, 2) || UIntContains(save_stack_type, 3)) {
                        reader.ReadUInt32();
                    }
                }
            }
            TxOn = reader.ReadBoolean();
            RxBatteryVoltage = reader.ReadSingle();
            if (!CheckVersion(major_file_version, 4)) {
                // Pre-4 files have four extra bytes after the battery voltage, skipped here.
                reader.ReadBytes(4);
            }
            GPSStart = new(reader, major_file_version, minor_file_version);
            // The stop block is read with is_start false, so in files before 4.3 it carries
            // satellite count and quality while the start block does not.
            GPSStop = new(reader, major_file_version, minor_file_version, false);
            // The two device GPS blocks and the aux readings exist only from version 4.3; in a 4.2
            // file this section is absent and the fields keep their defaults.
            if (CheckVersion(major_file_version, minor_file_version, 4, 3)) {
                GPSDevice1 = new(reader, major_file_version, minor_file_version);
                GPSDevice2 = new(reader, major_file_version, minor_file_version);

                if (CheckVersion(major_file_version, minor_file_version, 4, 5)) {
                    // From 4.5 each aux block is a uint64 pair count, a uint64 that is ignored,
                    // and then that many string key and double value pairs.
                    var numValues1 = reader.ReadUInt64();
                    reader.ReadUInt64();
                    for (ulong i = 0; i < numValues1; i++) {
                        var key = reader.ReadString();
                        var value = reader.ReadDouble();
                        // Assigning through the indexer means a repeated key keeps the last value
                        // read instead of throwing.
                        AuxDevice1Values[key] = value;
                    }
                    var numValues2 = reader.ReadUInt64();
                    reader.ReadUInt64();
                    for (ulong i = 0; i < numValues2; i++) {
                        var key = reader.ReadString();
                        var value = reader.ReadDouble();
                        AuxDevice2Values ??= new Dictionary<string, double>();
                        AuxDevice2Values[key] = value;
                    }
                }
                else {
                    AuxDevice1_Value1 = reader.ReadDouble();
                    AuxDevice1_Value2 = reader.ReadDouble();
                    AuxDevice2_Value1 = reader.ReadDouble();
                    AuxDevice2_Value2 = reader.ReadDouble();
                }
            }
            SampleCounter = reader.ReadUInt32();
            TxTemp = reader.ReadBytes(4);
            TxRegOutVolt = reader.ReadSingle();
            TxHPInVolt = reader.ReadSingle();
            TxLPInVolt = reader.ReadSingle();
            TxCurrent = reader.ReadSingle();
            TransientCount = reader.ReadUInt32();
            if (UIntContains(save_stack_type, 1)) {
                throw new NotImplementedException(); // Ungated
            }
            if (UIntContains(save_stack_type, 2)) {
                // NGates is cast to int; a value above int.MaxValue becomes negative and
                // ReadSingles rejects it with ArgumentOutOfRangeException.
                Non_TaperedData = reader.ReadSingles((int)NGates);
                Non_TaperedSTD = reader.ReadSingles((int)NGates);
            }
            if (UIntContains(save_stack_type, 3)) {
                TaperedData = reader.ReadSingles((int)NTaperedGates);
                TaperedSTD = reader.ReadSingles((int)NTaperedGates);
            }
            // A stack whose declared sizes do not match its bytes leaves the reader misaligned, so
            // this check fails with STBEndTagException; DatastackLoader treats that as the end of
            // the stacks.
            var endtag = reader.ReadChars(8);
            if (new string(endtag) != "$$$$$$$$") {
                throw new STBEndTagException("Expected end tag: '$$$$$$$$' but got '" + new string(endtag) + "'");
            }
        }

        /// <summary>
        /// Mirrors the constructor's layout for the same save_stack_type and version; versions
        /// below 4 end in UnsupportedVersionException from GPS.Write.
        /// </summary>
        public void Write(STBWriter writer, uint save_stack_type, int major_file_version, int minor_file_version) {
            writer.Write(HighMoment);
            writer.WriteChannelID(Channel);
            if (UIntContains(save_stack_type, 1) || UIntContains(save_stack_type, 2)) {
                writer.Write(NGates);
            }
            if (UIntContains(save_stack_type, 3)) {
                writer.Write(NTaperedGates);
            }
            writer.Write(NTransients);
            if (!CheckVersion(major_file_version, 4)) {
                if (UIntContains(save_stack_type, 1)) {
                    if (UIntContains(save_stack_type, 2) || UIntContains(save_stack_type, 3)) {
                        // Fills the pre-4 slot the constructor reads and discards, using
                        // NTransients as its value.
                        writer.Write(NTransients);
                    }
                }
            }
            writer.Write(TxOn);
            writer.Write(RxBatteryVoltage);
            if (!CheckVersion(major_file_version, 4)) {
                // Four zero bytes for the pre-4 slot skipped after the battery voltage.
                writer.WriteInt(0);
            }
            GPSStart.Write(writer, major_file_version, minor_file_version);
            GPSStop.Write(writer, major_file_version, minor_file_version, false);
            if (CheckVersion(major_file_version, minor_file_version, 4, 3)) {
                GPSDevice1.Write(writer, major_file_version, minor_file_version);
                GPSDevice2.Write(writer, major_file_version, minor_file_version);

                if (CheckVersion(major_file_version, minor_file_version, 4, 5)) {
                    writer.Write((UInt64)AuxDevice1Values.Count);
                    // The second uint64 of each aux block is written as 0; the reader ignores it.
                    writer.Write((UInt64)0);
                    foreach (var item in AuxDevice1Values) {
                        writer.WriteString(item.Key);
                        writer.Write(item.Value);
                    }
                    writer.Write((UInt64)AuxDevice2Values.Count);
                    writer.Write((UInt64)0);
                    foreach (var item in AuxDevice2Values) {
                        writer.WriteString(item.Key);
                        writer.Write(item.Value);
                    }
                }
                else {
                    writer.Write(AuxDevice1_Value1);
                    writer.Write(AuxDevice1_Value2);
                    writer.Write(AuxDevice2_Value1);
                    writer.Write(AuxDevice2_Value2);
                }
            }
            writer.Write(SampleCounter);
            // TxTemp is written with no length, so it must hold exactly four bytes to keep the
            // layout aligned for the reader.
            writer.Write(TxTemp);
            writer.Write(TxRegOutVolt);
            writer.Write(TxHPInVolt);
            writer.Write(TxLPInVolt);
            writer.Write(TxCurrent);
            writer.Write(TransientCount);
            if (UIntContains(save_stack_type, 1)) {
                throw new NotImplementedException(); // Ungated
            }
            if (UIntContains(save_stack_type, 2)) {
                throw new NotImplementedException(); // Raw gates
            }
            if (UIntContains(save_stack_type, 3)) {
                // Each element is a 4-byte float with no count, so both array lengths must equal
                // the NTaperedGates written above.
                writer.WriteFloats(TaperedData);
                writer.WriteFloats(TaperedSTD);
            }
            writer.WriteEndTag();
            writer.Flush();
        }

        public void MergeWithTx(Datastack tx, bool merge_gps = true)
        {
            Merge(this, tx, merge_gps);
        }
        /// <summary>
        /// Modifies rx in place and returns it; the TxTemp array and both aux dictionaries are
        /// assigned by reference, so later changes through either stack show in the other. When tx
        /// is rx itself, only GPSDevice1 changes, to its own GPSStart.
        /// </summary>
        public static Datastack Merge(Datastack rx, Datastack tx, bool merge_gps)
        {
            rx.TxCurrent = tx.TxCurrent;
            rx.TxHPInVolt = tx.TxHPInVolt;
            rx.TxLPInVolt = tx.TxLPInVolt;
            rx.TxRegOutVolt = tx.TxRegOutVolt;
            rx.TxTemp = tx.TxTemp;
            rx.TxOn = tx.TxOn;

            rx.AuxDevice1Values = tx.AuxDevice1Values;
            rx.AuxDevice2Values = tx.AuxDevice2Values;

            if (merge_gps)
            {
                rx.GPSDevice1 = tx.GPSStart;
            }
            return rx;
        }

        /// <summary>
        /// Since both minor values are 0, this reduces to major_file_version &gt;= major_check.
        /// </summary>
        private static bool CheckVersion(int major_file_version, int major_check)
        {
            return CheckVersion(major_file_version, 0, major_check, 0);
        }
        /// <summary>
        /// True when the file version is at least major_check.minor_check. For file 4.3, check 4.5
        /// fails on the minor part, 4.0 and 3.9 pass, 5.0 fails on the major part.
        /// </summary>
        private static bool CheckVersion(int major_file_version, int minor_file_version, int major_check, int minor_check = 0)
        {
            if (major_file_version < major_check)
            {
                return false;
            }
            if (major_file_version == major_check && minor_file_version < minor_check)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tests whether any decimal digit of input equals contains by peeling digits off the
        /// right: 123 with 2 checks 3, then 12 gives 2 and returns true. Input 0 has no digits and
        /// returns false; a digit above 9 throws.
        /// </summary>
        private static bool UIntContains(uint input, int contains) {
            if (contains > 9) {
                throw new ArgumentOutOfRangeException();
            }
            while (input > 0) {
                if (input % 10 == contains) {
                    return true;
                } else {
                    input /= 10;
                }
            }
            return false;
        }
    }
}
