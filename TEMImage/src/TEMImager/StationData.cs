/*
 * Stores one station's identifiers, positions, loop geometry, channel data and an
 * inversion-available flag as plain settable properties, with no validation or derived values.
 */
using OxyPlot;
using System;
using System.Collections.Generic;





namespace TEMImager


{
    public class StationData
    {
        public int StationNumber { get; set; }
        public string StationName { get; set; } = string.Empty;
        public int StationID { get; set; }

        public double ProfileCordinate { get; set; }
        public int GateShape { get; set; }

        public int LineNumber { get; set; }

        public float GateShapePar1 { get; set; }
        public int NoOfChannels { get; set; }
        public double UTMx { get; set; }
        public double UTMy { get; set; }
        public double Elevation { get; set; }
        public double Lat { get; set; }
        public double Long { get; set; }
        public double LoopX { get; set; }
        public double LoopY { get; set; }
        public int NTurnsTxLoop { get; set; }
        public double TxloopArea { get; set; }

        /// <summary>
        /// Channels and the two position lists start empty rather than null; nothing here ties
        /// their lengths to NoOfChannels or to three coordinates.
        /// </summary>
        public List<ChannelData> Channels { get; set; } = new List<ChannelData>();

        public bool  iSInversionavailable  { get; set; }

        public List<double> TxLoopXYZPos { get; set; } = new List<double>();

        public List<double> RxLoopXYZPos { get; set; } = new List<double>();
        public DateTime StationdateTime { get; set; }

        /// <summary>
        /// Text properties default to empty strings, and StationdateTime stays default(DateTime)
        /// until assigned.
        /// </summary>
        public string UTMZone { get; set; } = string.Empty;

        public double WaterDepth { get; set; }
        public double RxTxDistance { get; set; }
        public double RxCoilHeight { get; set; }
        public double TxCoilHeight { get; set; }

    }
}
