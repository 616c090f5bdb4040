/*
 * Keeps a TEM survey project in memory as five observable collections and keeps them consistent by
 * key. Lines are keyed by line number, station rows by line and station, and raw rows by line,
 * station and channel. Station and raw adds first remove rows with the same key, then insert.
 * After each station or raw insert, the touched line's latitude/longitude box is recomputed from
 * both row sets, and GetBounds merges those boxes. DetectRxTxSpecsFromFile scans a text file for a
 * standard-specs marker or one of two dated layouts and appends the parsed instrument settings to
 * RxTxSpecs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace TEMImager.Services
{
	/// <summary>
	/// Pure C# service for managing TEM survey projects
	/// </summary>
	public class TEMProjectService
	{
		// Observable collections for easy binding
		public ObservableCollection<SurveyLine> SurveyLines { get; set; }
		/// <summary>
		/// Rows refer to lines only through their LineNumber value, so station or raw rows can
		/// exist for a number that has no SurveyLine entry.
		/// </summary>
		public ObservableCollection<StationStackData> StationStackData { get; set; }
		public ObservableCollection<RawStackData> RawStackData { get; set; }
	public ObservableCollection<RxTxSpecsInfo> RxTxSpecs { get; set; }
	public ObservableCollection<GpsSegment> GpsSegments { get; set; }

		/// <summary>
		/// All five collections start empty and non-null, so the query and bounds methods can run
		/// before any data is loaded.
		/// </summary>
		public TEMProjectService()
		{
			SurveyLines = new ObservableCollection<SurveyLine>();
			StationStackData = new ObservableCollection<StationStackData>();
			RawStackData = new ObservableCollection<RawStackData>();
			RxTxSpecs = new ObservableCollection<RxTxSpecsInfo>();
			GpsSegments = new ObservableCollection<GpsSegment>();
		}

		#region Line Management

		/// <summary>
		/// Lookup is by line number, so a second call with an existing number returns the stored
		/// line unchanged and ignores the new description.
		/// </summary>
		public SurveyLine AddSurveyLine(int lineNumber, string description = "")
		{
			// Check if line already exists
			var existingLine = SurveyLines.FirstOrDefault(l => l.LineNumber == lineNumber);
			if (existingLine != null)
				return existingLine;

			var newLine = new SurveyLine
			{
				LineNumber = lineNumber,
				LineDescription = description
			};

			SurveyLines.Add(newLine);
			return newLine;
		}

		/// <summary>
		/// An unknown line number is ignored without any error.
		/// </summary>
		public void RenameLine(int lineNumber, string newDescription)
		{
			var line = SurveyLines.FirstOrDefault(l => l.LineNumber == lineNumber);
			if (line != null)
			{
				line.LineDescription = newDescription;
			}
		}

		/// <summary>
		/// An unknown line number does nothing; otherwise the line and every station and raw row
		/// with its number are removed.
		/// </summary>
		public void RemoveLine(int lineNumber)
		{
			var line = SurveyLines.FirstOrDefault(l => l.LineNumber == lineNumber);
			if (line != null)
			{
				// The matching rows are copied into lists before removal because removing from an
				// ObservableCollection while a LINQ query is still enumerating it throws
				// InvalidOperationException.
				SurveyLines.Remove(line);

				// Also remove associated data
				var dataToRemove = StationStackData.Where(d => d.LineNumber == lineNumber).ToList();
				foreach (var data in dataToRemove)
					StationStackData.Remove(data);

				var rawToRemove = RawStackData.Where(d => d.LineNumber == lineNumber).ToList();
				foreach (var data in rawToRemove)
					RawStackData.Remove(data);
			}
		}

		#endregion

		#region Station Data Management

		/// <summary>
		/// Every existing row with the same line and station is removed before the new row is
		/// appended, so the replaced row moves to the end of the collection. Bounds are refreshed
		/// afterwards so the line's box includes the new coordinates.
		/// </summary>
		public void AddStationStackData(StationStackData data)
		{
			// Remove any existing data for this station and line
			var existing = StationStackData.Where(d =>
				d.LineNumber == data.LineNumber && d.StationId == data.StationId).ToList();

			foreach (var item in existing)
				StationStackData.Remove(item);

			StationStackData.Add(data);
			CalculateLineBounds(data.LineNumber);
		}

		public void AddStationStackDataBatch(IEnumerable<StationStackData> batchData)
		{
			if (batchData == null) return;

			// The batch is enumerated several times (for the key sets, for the insert loop), so a
			// one-shot sequence would yield nothing on later passes.
			var lines = batchData.Select(d => d.LineNumber).Distinct().ToList();
			var stations = batchData.Select(d => d.StationId).Distinct().ToList();

			// Removal treats lines and stations as independent sets. For example, a batch holding
			// (1,"A") and (2,"B") also removes existing rows (1,"B") and (2,"A"). Duplicates
			// inside the batch are not filtered and are all added.
			if (lines.Any() && stations.Any())
			{
				var toRemove = StationStackData
					.Where(existing => lines.Contains(existing.LineNumber) && stations.Contains(existing.StationId))
					.ToList();
				foreach (var old in toRemove)
					StationStackData.Remove(old);
			}

			foreach (var item in batchData)
				StationStackData.Add(item);

			// Bounds are recomputed once per distinct line after all inserts rather than once per
			// row.
			foreach (var line in lines)
				CalculateLineBounds(line);
		}

		/// <summary>
		/// Returns the first row with that line and station, or null when none matches.
		/// </summary>
		public StationStackData GetStationStackData(int lineNumber, string stationId)
		{
			return StationStackData.FirstOrDefault(d =>
				d.LineNumber == lineNumber && d.StationId == stationId);
		}

		/// <summary>
		/// Returns a snapshot list, so later changes to the collection do not alter it.
		/// </summary>
		public List<StationStackData> GetStationStackData(int lineNumber)
		{
			return StationStackData.Where(d => d.LineNumber == lineNumber).ToList();
		}

		#endregion

		#region Raw Data Management

		/// <summary>
		/// Only the first existing row with the same line, station and channel is removed before
		/// the new row is appended.
		/// </summary>
		public void AddRawStackData(RawStackData data)
		{
			// Remove existing data for this exact position
			var existing = RawStackData.FirstOrDefault(d =>
				d.LineNumber == data.LineNumber &&
				d.StationId == data.StationId &&
				d.Channel == data.Channel);

			if (existing != null)
				RawStackData.Remove(existing);

			RawStackData.Add(data);
			CalculateLineBounds(data.LineNumber);
		}

		public void AddRawStackDataBatch(IEnumerable<RawStackData> batchData)
		{
			if (batchData == null) return;

			var lines = batchData.Select(d => d.LineNumber).Distinct().ToList();
			var stations = batchData.Select(d => d.StationId).Distinct().ToList();
			// Uses the same set-based removal as the station batch, with channel as a third
			// independent set. For example, a batch with channels LM and HM removes both channels
			// for every listed line and station pair.
			var chans = batchData.Select(d => d.Channel).Distinct().ToList();

			if (lines.Any() && stations.Any() && chans.Any())
			{
				var toRemove = RawStackData
					.Where(e => lines.Contains(e.LineNumber) && stations.Contains(e.StationId) && chans.Contains(e.Channel))
					.ToList();
				foreach (var old in toRemove)
					RawStackData.Remove(old);
			}

			foreach (var item in batchData)
				RawStackData.Add(item);

			foreach (var line in lines)
				CalculateLineBounds(line);
		}

		/// <summary>
		/// A null, empty or whitespace station id selects all stations of the line. The result is a
		/// deferred LINQ query over the live collection, so it is evaluated on each enumeration.
		/// </summary>
		public IEnumerable<RawStackData> GetRawStackData(int lineNumber, string? stationId = null)
		{
			var query = RawStackData.Where(r => r.LineNumber == lineNumber);
			if (!string.IsNullOrWhiteSpace(stationId))
				query = query.Where(r => r.StationId == stationId);

			return query.OrderBy(r => r.Timestamp);
		}

		#endregion

		#region Bounds Calculation

		private void CalculateLineBounds(int lineNumber)
		{
			var points = new List<(double lat, double lon)>();

			// Collect station stack data points
			var stationData = StationStackData.Where(d => d.LineNumber == lineNumber);
			foreach (var data in stationData)
			{
				// A pair is skipped when either part is missing or exactly 0, so a point lying on
				// the equator or the prime meridian never counts.
				if (data.Latitude.HasValue && data.Longitude.HasValue && data.Latitude != 0 && data.Longitude != 0)
					points.Add((data.Latitude.Value, data.Longitude.Value));
			}

			// Collect raw data points
			var rawData = RawStackData.Where(d => d.LineNumber == lineNumber);
			foreach (var data in rawData)
			{
				if (data.Latitude.HasValue && data.Longitude.HasValue && data.Latitude != 0 && data.Longitude != 0)
					points.Add((data.Latitude.Value, data.Longitude.Value));
			}

			// Calculate bounds
			if (points.Count > 0)
			{
				// With no usable points, the stored box is left as it was rather than cleared, and
				// a number with no SurveyLine gets no box. Example: points (25.1, 121.5) and
				// (25.3, 121.4) give MinLat 25.1, MaxLat 25.3, MinLon 121.4 and MaxLon 121.5.
				var line = SurveyLines.FirstOrDefault(l => l.LineNumber == lineNumber);
				if (line != null)
				{
					line.MinLat = points.Min(p => p.lat);
					line.MaxLat = points.Max(p => p.lat);
					line.MinLon = points.Min(p => p.lon);
					line.MaxLon = points.Max(p => p.lon);
				}
			}
		}

		public (double minLat, double maxLat, double minLon, double maxLon)? GetBounds(IEnumerable<int> lineNumbers)
		{
			var allLines = SurveyLines.Where(l => lineNumbers.Contains(l.LineNumber));
			if (!allLines.Any()) return null;

			// Each extreme is gathered independently over the selected lines that have it. Null is
			// returned when no line matches or when any extreme has no value. Example: latitude
			// boxes 25.0–25.2 and 24.9–25.1 give minLat 24.9 and maxLat 25.2.
			var allMinLats = allLines.Where(l => l.MinLat.HasValue).Select(l => l.MinLat!.Value).ToList();
			var allMaxLats = allLines.Where(l => l.MaxLat.HasValue).Select(l => l.MaxLat!.Value).ToList();
			var allMinLons = allLines.Where(l => l.MinLon.HasValue).Select(l => l.MinLon!.Value).ToList();
			var allMaxLons = allLines.Where(l => l.MaxLon.HasValue).Select(l => l.MaxLon!.Value).ToList();

			if (!allMinLats.Any() || !allMaxLats.Any() || !allMinLons.Any() || !allMaxLons.Any())
				return null;

			return (allMinLats.Min(), allMaxLats.Max(), allMinLons.Min(), allMaxLons.Max());
		}

		#endregion

		#region RxTxSpecs Management

		/// <summary>
		/// Appends without any duplicate check, so one line can hold several specs entries.
		/// </summary>
		public void AddRxTxSpecsInfo(RxTxSpecsInfo info)
		{
			RxTxSpecs.Add(info);
		}

		/// <summary>
		/// Filters by each entry's Line field and keeps insertion order.
		/// </summary>
		public List<RxTxSpecsInfo> GetRxTxSpecs(int lineNumber)
		{
			return RxTxSpecs.Where(r => r.Line == lineNumber).ToList();
		}

		/// <summary>
		/// Detect RxTx specs from survey line file using pattern matching
		/// </summary>
		public bool DetectRxTxSpecsFromFile(string filePath, int lineNumber)
		{
			// A missing file returns false without adding anything. Later exceptions, including a
			// parse failure in either dated layout, reach the outer handler and also return false.
			// Entries are appended only at the two explicit success points.
			if (!File.Exists(filePath))
				return false;

			try
			{
				// FileShare.ReadWrite lets the file be read while another process still has it
				// open for writing.
				using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (StreamReader fileRead = new StreamReader(fs, Encoding.GetEncoding(950)))  // 950 = Traditional Chinese (Big5)
				{
					string strline;

					// Temporary lists to hold values before creating RxTxSpecs
					List<double> ltxlen = new List<double>();
					// These accumulators are shared by every branch and every matching line of the
					// file, so repeated markers append to the same lists instead of starting
					// fresh.
					List<double> ltxypos = new List<double>();
					List<double> llmwavetime = new List<double>();
					List<double> llmwaveampt = new List<double>();
					List<double> lhmwavetime = new List<double>();
					List<double> lhmwaveampt = new List<double>();
					// Scalar defaults stay in place when the source gives no value: one Tx turn,
					// zero amplifier gain and a zero filter flag.
					int ltxntrs = 1;
					List<double> ltxwavpulwid = new List<double>();

					List<double> llmptbeg = new List<double>();
					List<double> llmptend = new List<double>();
					List<double> llmptctr = new List<double>();
					List<double> lhmptbeg = new List<double>();
					List<double> lhmptend = new List<double>();
					List<double> lhmptctr = new List<double>();

					List<double> lrecvxypos = new List<double>();
					List<double> lrecvcoilarea = new List<double>();
					List<double> lrecvcoilturns = new List<double>();
					List<double> lrecvcoilgain = new List<double>();
					List<double> lrecvcoilconst = new List<double>();

					double lampgain = 0;
					List<double> lLP1filters = new List<double>();
					List<double> lLP3filters = new List<double>();
					List<double> lNotchfilters = new List<double>();
					int lspsvfilter = 0;
					List<double> ldspc2dpara = new List<double>();
					List<double> ltxcoildiav = new List<double>();
					bool parsedDated = false;

					while ((strline = fileRead.ReadLine()) != null)
					{
						// Splitting is on spaces only, with runs collapsed, so tabs are not
						// separators. The first token selects the layout.
						string[] str = strline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
						if (str.Length == 0) continue;

						switch (str[0])
						{
							case "/Standard":
								try
								{
									// This branch reads its settings from a support file under the
									// application base directory, not from the scanned file. Each
									// list keyword appends all of its remaining tokens. The turns,
									// gain and filter-flag keywords take only the second token and
									// overwrite. Numbers are parsed with the current culture.
									using (StreamReader f = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "T123_support_file//T123_specs_standard.dat"))
									{
										string? s;
										while ((s = f.ReadLine()) != null)
										{
											string[] tmp = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
											if (tmp.Length == 0) continue;

											switch (tmp[0])
											{
												case "/TxLoopXYlength":
													for (int i = 1; i < tmp.Length; i++)
														ltxlen.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/TxLoopXYZPos":
													for (int i = 1; i < tmp.Length; i++)
														ltxypos.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/LM_WaveformTime":
													for (int i = 1; i < tmp.Length; i++)
														llmwavetime.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/LM_WaveformAmplitude":
													for (int i = 1; i < tmp.Length; i++)
														llmwaveampt.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/HM_WaveformTime":
													for (int i = 1; i < tmp.Length; i++)
														lhmwavetime.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/HM_WaveformAmplitude":
													for (int i = 1; i < tmp.Length; i++)
														lhmwaveampt.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/NTurnsTxLoop":
													ltxntrs = Convert.ToInt32(tmp[1]);
													break;
												case "/TxWaveformPulseWidth":
													for (int i = 1; i < tmp.Length; i++)
														ltxwavpulwid.Add(Convert.ToDouble(tmp[i]));
													break;

												case "/LM_GateOpenTime":
													for (int i = 1; i < tmp.Length; i++)
														llmptbeg.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/LM_GateCloseTime":
													for (int i = 1; i < tmp.Length; i++)
														llmptend.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/LM_GateCentreTime":
													for (int i = 1; i < tmp.Length; i++)
														llmptctr.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/HM_GateOpenTime":
													for (int i = 1; i < tmp.Length; i++)
														lhmptbeg.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/HM_GateCloseTime":
													for (int i = 1; i < tmp.Length; i++)
														lhmptend.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/HM_GateCentreTime":
													for (int i = 1; i < tmp.Length; i++)
														lhmptctr.Add(Convert.ToDouble(tmp[i]));
													break;

												case "/RxCoilXYZPos":
													for (int i = 1; i < tmp.Length; i++)
														lrecvxypos.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/RxCoilArea":
													for (int i = 1; i < tmp.Length; i++)
														lrecvcoilarea.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/RxCoilTurns":
													for (int i = 1; i < tmp.Length; i++)
														lrecvcoilturns.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/RxCoilGain":
													for (int i = 1; i < tmp.Length; i++)
														lrecvcoilgain.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/RxCoilConst":
													for (int i = 1; i < tmp.Length; i++)
														lrecvcoilconst.Add(Convert.ToDouble(tmp[i]));
													break;

												case "/AmplifierGain":
													lampgain = Convert.ToDouble(tmp[1]);
													break;
												case "/LPFilter-1order":
													for (int i = 1; i < tmp.Length; i++)
														lLP1filters.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/LPFilter-3order":
													for (int i = 1; i < tmp.Length; i++)
														lLP3filters.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/NotchFilter":
													for (int i = 1; i < tmp.Length; i++)
														lNotchfilters.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/SPSVfilter":
													lspsvfilter = Convert.ToInt32(tmp[1]);
													break;
												case "/DSPC2d2d":
													for (int i = 1; i < tmp.Length; i++)
														ldspc2dpara.Add(Convert.ToDouble(tmp[i]));
													break;
												case "/TxCoilDiameter":
													for (int i = 1; i < tmp.Length; i++)
														ltxcoildiav.Add(Convert.ToDouble(tmp[i]));
													break;
											}
										}
									}

									// Create RxTxSpecs object
									RxTxSpecsInfo specs = new RxTxSpecsInfo
									{
										Line = lineNumber,
										POS = str.Length > 6 ? Convert.ToInt32(str[6]) : 1,
										TimeS = str.Length > 1 ? $"{str[1]}-{str[2]}" : "",
										RxTxSpecs = new RxTxSpecs
										{
											TxLoopXYlength = ltxlen.ToArray(),
											TxLoopXYZPos = ltxypos.ToArray(),
											LMWaveformTime = llmwavetime.ToArray(),
											LMWaveformAmplitude = llmwaveampt.ToArray(),
											HMWaveformTime = lhmwavetime.ToArray(),
											HMWaveformAmplitude = lhmwaveampt.ToArray(),
											NTurnsTxLoop = ltxntrs,
											TxWaveformPulseWidth = ltxwavpulwid.ToArray(),

											LM_GateOpenTime = llmptbeg.ToArray(),
											LM_GateCloseTime = llmptend.ToArray(),
											LM_GateCentreTime = llmptctr.ToArray(),
											HM_GateOpenTime = lhmptbeg.ToArray(),
											HM_GateCloseTime = lhmptend.ToArray(),
											HM_GateCentreTime = lhmptctr.ToArray(),

											RxCoilXYZPos = lrecvxypos.ToArray(),
											RxCoilArea = lrecvcoilarea.ToArray(),
											RxCoilTurns = lrecvcoilturns.ToArray(),
											RxCoilGain = lrecvcoilgain.ToArray(),
											RxCoilConst = lrecvcoilconst.ToArray(),

											AmplifierGain = lampgain,
											LPFilter_1order = lLP1filters.ToArray(),
											LPFilter_3order = lLP3filters.ToArray(),
											Notch_LP60HzFilter = lNotchfilters.ToArray(),
											SPSVfilter = lspsvfilter,
											DSPC2d2d = ldspc2dpara.ToArray(),
											TxCoilDiameter = ltxcoildiav.ToArray()
										}
									};

									// Success returns at once, so no line after the marker is
									// scanned. POS is the marker line's seventh token when present
									// (else 1), and TimeS joins its second and third tokens with a
									// dash.
									AddRxTxSpecsInfo(specs);
									return true;
								}
								catch (Exception ex)
								{
									// A failure here is only logged. Scanning continues with the
									// next line, and the accumulators keep whatever was read
									// before the failure.
									System.Diagnostics.Debug.WriteLine($"Error reading standard specs file: {ex.Message}");
								}
								break;

							// Every value is read from a fixed token position on this one line, so
							// the line needs at least 75 tokens; fewer throw, and the method
							// returns false.
							case "2020.6.10":
								// New format file
								parsedDated = true;
								llmwavetime.Add(Convert.ToDouble(str[8]));
								llmwavetime.Add(Convert.ToDouble(str[1]));

								llmwaveampt.Add(Convert.ToDouble(str[10]));
								llmwaveampt.Add(Convert.ToDouble(str[2]));

								lhmwavetime.Add(Convert.ToDouble(str[14]));
								lhmwavetime.Add(Convert.ToDouble(str[4]));

								lhmwaveampt.Add(Convert.ToDouble(str[16]));
								lhmwaveampt.Add(Convert.ToDouble(str[5]));

								llmwavetime.Add(Convert.ToDouble(str[18]));
								llmwavetime.Add(Convert.ToDouble(str[22]));
								llmwaveampt.Add(Convert.ToDouble(str[19]));
								llmwaveampt.Add(Convert.ToDouble(str[23]));

								lhmwavetime.Add(Convert.ToDouble(str[26]));
								lhmwavetime.Add(Convert.ToDouble(str[27]));
								lhmwaveampt.Add(Convert.ToDouble(str[28]));
								lhmwaveampt.Add(Convert.ToDouble(str[29]));

								lrecvxypos.Add(Convert.ToDouble(str[40]));
								lrecvcoilarea.Add(Convert.ToDouble(str[34]));
								lrecvcoilturns.Add(Convert.ToDouble(str[30]));
								lrecvcoilgain.Add(Convert.ToDouble(str[68]));
								lrecvcoilgain.Add(Convert.ToDouble(str[3]));

								// Six receiver constants come from consecutive positions 69
								// through 74.
								for (int i = 1; i < 7; i++)
									lrecvcoilconst.Add(Convert.ToDouble(str[i + 68]));
								break;

							case "1997.4.15":
								// Old format file
								parsedDated = true;
								// The next five lines belong to this record and are read here, so
								// the main loop never treats them as markers. A missing line
								// becomes an empty token list, and indexing it then throws.
								string line2 = fileRead.ReadLine();
								string line3 = fileRead.ReadLine();
								string line4 = fileRead.ReadLine();
								string line5 = fileRead.ReadLine();
								string line6 = fileRead.ReadLine();

								string[] str2 = (line2 ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
								string[] str3 = (line3 ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
								string[] str4 = (line4 ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
								string[] str5 = (line5 ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
								string[] str6 = (line6 ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

								// Transmitter loop and waveform values come from the record's
								// third line. LM gate times come from the marker line itself, and
								// HM gate times come from the second line.
								ltxlen.Add(Convert.ToDouble(str3[20]));
								ltxlen.Add(Convert.ToDouble(str3[22]));
								ltxypos.Add(Convert.ToDouble(str3[24]));

								llmwavetime.Add(Convert.ToDouble(str3[30]));
								llmwavetime.Add(Convert.ToDouble(str3[34]));
								llmwaveampt.Add(Convert.ToDouble(str3[31]));
								llmwaveampt.Add(Convert.ToDouble(str3[35]));

								lhmwavetime.Add(Convert.ToDouble(str3[38]));
								lhmwavetime.Add(Convert.ToDouble(str3[42]));
								lhmwaveampt.Add(Convert.ToDouble(str3[39]));
								lhmwaveampt.Add(Convert.ToDouble(str3[43]));

								llmptbeg.Add(Convert.ToDouble(str[5]));
								llmptbeg.Add(Convert.ToDouble(str[9]));
								llmptend.Add(Convert.ToDouble(str[6]));
								llmptend.Add(Convert.ToDouble(str[10]));

								lhmptbeg.Add(Convert.ToDouble(str2[3]));
								lhmptbeg.Add(Convert.ToDouble(str2[5]));
								lhmptend.Add(Convert.ToDouble(str2[4]));
								lhmptend.Add(Convert.ToDouble(str2[6]));

								// Receiver settings come from the fourth line, with six constants
								// at positions 14 through 19. Amplifier gain comes from the sixth
								// line and coil diameter from the fourth.
								lrecvxypos.Add(Convert.ToDouble(str4[19]));
								lrecvcoilarea.Add(Convert.ToDouble(str4[9]));
								lrecvcoilturns.Add(Convert.ToDouble(str4[3]));
								lrecvcoilgain.Add(Convert.ToDouble(str4[13]));

								for (int i = 14; i < 20; i++)
									lrecvcoilconst.Add(Convert.ToDouble(str4[i]));

								lampgain = Convert.ToDouble(str6[2]);
								ltxcoildiav.Add(Convert.ToDouble(str4[8]));
								break;
						}
					}

					// After the whole file is read, any dated marker yields exactly one entry with
					// POS 1 and empty TimeS, built from everything accumulated. With no dated
					// marker and no successful standard read, the method falls through to false.
					if (parsedDated)
					{
						AddRxTxSpecsInfo(new RxTxSpecsInfo
						{
							Line = lineNumber,
							POS = 1,
							TimeS = "",
							RxTxSpecs = new RxTxSpecs
							{
								TxLoopXYlength = ltxlen.ToArray(),
								TxLoopXYZPos = ltxypos.ToArray(),
								LMWaveformTime = llmwavetime.ToArray(),
								LMWaveformAmplitude = llmwaveampt.ToArray(),
								HMWaveformTime = lhmwavetime.ToArray(),
								HMWaveformAmplitude = lhmwaveampt.ToArray(),
								NTurnsTxLoop = ltxntrs,
								TxWaveformPulseWidth = ltxwavpulwid.ToArray(),

								LM_GateOpenTime = llmptbeg.ToArray(),
								LM_GateCloseTime = llmptend.ToArray(),
								LM_GateCentreTime = llmptctr.ToArray(),
								HM_GateOpenTime = lhmptbeg.ToArray(),
								HM_GateCloseTime = lhmptend.ToArray(),
								HM_GateCentreTime = lhmptctr.ToArray(),

								RxCoilXYZPos = lrecvxypos.ToArray(),
								RxCoilArea = lrecvcoilarea.ToArray(),
								RxCoilTurns = lrecvcoilturns.ToArray(),
								RxCoilGain = lrecvcoilgain.ToArray(),
								RxCoilConst = lrecvcoilconst.ToArray(),

								AmplifierGain = lampgain,
								LPFilter_1order = lLP1filters.ToArray(),
								LPFilter_3order = lLP3filters.ToArray(),
								Notch_LP60HzFilter = lNotchfilters.ToArray(),
								SPSVfilter = lspsvfilter,
								DSPC2d2d = ldspc2dpara.ToArray(),
								TxCoilDiameter = ltxcoildiav.ToArray()
							}
						});
						return true;
					}
				}

				return false;  // Invalid format
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine($"Error detecting RxTx specs: {ex.Message}");
				return false;
			}
		}

		#endregion
	}
}
