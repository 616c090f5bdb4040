using System;
using System.Text;
using STBReaderNET.Protocol;
using FileReaderNET.STB;
using System.Security.Cryptography;

namespace STBReaderNET.STB {
    public class Header {

        /// <summary> 
        /// Corresponds to the Protocol, as sent from the expert.
        /// </summary>
        public string ProtocolString;
        /// <summary> 
        /// The big number in the version number without any dot between the numbers.
        /// 4.1 -> 4
        /// </summary>
        public byte FileVersionMajor;
        /// <summary> 
        /// The smaller number in the version number without any dot between the numbers.
        /// 4.1 -> 1
        /// </summary>
        public byte FileVersionMinor;
        public uint SaveStackType;
        /// <summary> 
        /// The box id of the Expert sending this message.
        /// </summary>
        public byte BoxId;
        /// <summary> 
        /// Is this file from the TX or the RX?
        /// </summary>
        public char TxRx;
        /// <summary> 
        /// This is a byte array of 8 chars.
        /// </summary>
        public byte[] SerialNumber;
        /// <summary> 
        /// The version of the Firmware used
        /// </summary>
        public float FirmwareVersion;
        /// <summary> 
        /// Unique serial number for a pickup amplifier if any pickup amplifier is in the system. Zero if no amplifier.
        /// </summary>
        public byte[] PickupAmpSN;


        public ProtocolMeta Meta { get { return this._ProtocolReader.Meta; } }
        public ProtocolTiming Timing { get { return this._ProtocolReader.Timing; } }
        public ProtocolAux Aux { get { return this._ProtocolReader.Aux; } }
        public ProtocolGate Gate { get { return this._ProtocolReader.Gate; } }
        public ProtocolProcessing Processing { get { return this._ProtocolReader.Processing; } }
        public ProtocolTapering Tapering { get { return this._ProtocolReader.Tapering; } }
        public ProtocolRxTxSpecs? RxTxSpecs { get { return this._ProtocolReader.RxTxSpecs; } }
        public ProtocolProcessedGateTimes? ProcessedGateTimes { get { return this._ProtocolReader.ProcessedGateTimes; } }
        public ProtocolInstrumentInfo? InstrumentInfo { get { return this._ProtocolReader.InstrumentInfo; } }

        private ProtocolReader _ProtocolReader;

        /// <summary>
        /// The field order is fixed and must match Write. FileVersionMajor decides whether TxRx
        /// takes 2 bytes or 1 char.
        /// </summary>
        public Header(STBReader reader) {
            FileVersionMajor = reader.ReadByte();
            FileVersionMinor = reader.ReadByte();
            // The version string is skipped. Write regenerates it from the version bytes.
            reader.ReadString();
            ProtocolString = reader.ReadString();
            this._ProtocolReader = new ProtocolReader(FileVersionMajor, FileVersionMinor, reader.ProtocolMessages);
            this._ProtocolReader.Loads(this.ProtocolString);
            SaveStackType = reader.ReadUInt32();
            BoxId = reader.ReadByte();
            if (FileVersionMajor < 4) {
                TxRx = reader.Read16BitChar();
            }
            else {
                TxRx = reader.ReadChar();
            }
            SerialNumber = reader.ReadBytes(8);
            FirmwareVersion = reader.ReadSingle();
            PickupAmpSN = reader.ReadBytes(4);
        }
        public void Write(STBWriter writer) {
            writer.Write(FileVersionMajor);
            writer.Write(FileVersionMinor);
            writer.WriteString($"VERSION {FileVersionMajor}.{FileVersionMinor}");
            writer.WriteString(this.ProtocolString);
            writer.Write(SaveStackType);
            writer.Write(BoxId);
            if (FileVersionMajor < 4) {
                writer.Write16BitChar(TxRx);
            }
            else {
                writer.Write(TxRx);
            }
            writer.Write(SerialNumber);
            writer.Write(FirmwareVersion);
            writer.Write(PickupAmpSN);
            writer.Flush();
        }

        /// <summary>
        /// Helps for hashing all the fields in the Protocol string, except the fields "RxCoil_XYZPos" and "TxLoop_XYZPos", as these can change in post due to exclutions e.t.c. 
        /// </summary>
        /// <returns>The SHA-256 hash as an uppercase hex string.</returns>
        public string ComputeHash() {
            
            // Lines are blanked rather than removed, so the line count stays part of the hash. The
            // result is joined with CRLF, which makes LF and CRLF inputs hash the same.
            var protocolLines = ProtocolString.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);


            for (int i = 0; i < protocolLines.Length; i++) {
                if (protocolLines[i].StartsWith("RxCoil_XYZPos")) {
                    protocolLines[i] = "";
                }
                else if (protocolLines[i].StartsWith("TxLoop_XYZPos")) {
                    protocolLines[i] = "";
                }
            }

            using (SHA256 sha256Hash = SHA256.Create()) {
                string stringToHash = string.Join("\r\n", protocolLines);
                byte[] data = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(stringToHash));

                // 64 uppercase hex characters with no separators.
                return BitConverter.ToString(data).Replace("-", ""); 
            }
           
        }
    }
}
