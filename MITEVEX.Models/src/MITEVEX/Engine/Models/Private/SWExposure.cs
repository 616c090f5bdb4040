/*
 * Wraps a single SWExposureDTO and exposes each of its fields as a property that reads from and
 * writes to that DTO. Every setter first compares the new value with the stored one and writes and
 * sets IsDirty only when they differ, so assigning an equal value is a no-op. IsDirty starts true
 * and nothing here ever sets it back to false, so clearing it is left to callers. GetDTO hands out
 * a copy made with a with-expression, so changes made to the returned object do not alter this
 * wrapper's fields.
 */
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Models.Private
{
	public class SWExposure : ISWExposure, IGetDTO<SWExposureDTO>, IHasUniqueIdentifier
	{
		/// <summary>
		/// Sole backing store for every property below; there are no separate fields, so the DTO
		/// and the wrapper always agree.
		/// </summary>
		private SWExposureDTO _dto;
		/// <summary>
		/// Defaults to true even when wrapping an existing DTO, so a newly built exposure counts as
		/// changed until a caller resets the flag.
		/// </summary>
		public bool IsDirty { get; set; } = true;
		public SWExposure() { _dto = new SWExposureDTO(); }
		public SWExposure(SWExposureDTO dto) { _dto = dto; }
		/// <summary>
		/// Same pattern in every setter: assigning the current value skips both the write and the
		/// dirty mark, so a clean object stays clean.
		/// </summary>
		public ExchangeName ExchangeName { 
			get => _dto.ExchangeName;
			set {
				if (_dto.ExchangeName != value) {
					_dto.ExchangeName = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public ExchangeSite ExchangeSite { 
			get => _dto.ExchangeSite;
			set {
				if (_dto.ExchangeSite != value) {
					_dto.ExchangeSite = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public string AccountName { 
			get => _dto.AccountName;
			set {
				// For strings, != compares content ordinally, so re-assigning "BTC" over "BTC"
				// changes nothing, while "btc" over "BTC" is a change and marks dirty.
				if (_dto.AccountName != value) {
					_dto.AccountName = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public string ApiKeyUniqueId { 
			get => _dto.ApiKeyUniqueId;
			set {
				if (_dto.ApiKeyUniqueId != value) {
					_dto.ApiKeyUniqueId = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public ExchangeInstrumentKind ExchangeInstrumentKind { 
			get => _dto.ExchangeInstrumentKind;
			set {
				if (_dto.ExchangeInstrumentKind != value) {
					_dto.ExchangeInstrumentKind = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public MITEVEX.Models.EngineModels.PositionSide PositionSide { 
			get => _dto.PositionSide;
			set {
				if (_dto.PositionSide != value) {
					_dto.PositionSide = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public MITEVEX.Models.EngineModels.SWDataType DataType { 
			get => _dto.DataType;
			set {
				if (_dto.DataType != value) {
					_dto.DataType = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public string SymbolSW { 
			get => _dto.SymbolSW;
			set {
				if (_dto.SymbolSW != value) {
					_dto.SymbolSW = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public string SymbolExchange { 
			get => _dto.SymbolExchange;
			set {
				if (_dto.SymbolExchange != value) {
					_dto.SymbolExchange = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public string Coin { 
			get => _dto.Coin;
			set {
				if (_dto.Coin != value) {
					_dto.Coin = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public string Underlying { 
			get => _dto.Underlying;
			set {
				if (_dto.Underlying != value) {
					_dto.Underlying = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		/// <summary>
		/// Decimal equality ignores scale, so setting 1.00m over a stored 1.0m counts as equal; the
		/// stored scale stays 1.0m and IsDirty is untouched.
		/// </summary>
		public decimal EE_FromWalletBalance { 
			get => _dto.EE_FromWalletBalance; 
			set {
				if (_dto.EE_FromWalletBalance != value) {
					_dto.EE_FromWalletBalance = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public decimal EE_FromUPnL { 
			get => _dto.EE_FromUPnL; 
			set {
				if (_dto.EE_FromUPnL != value) {
					_dto.EE_FromUPnL = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public decimal EE_FromNAV { 
			get => _dto.EE_FromNAV; 
			set {
				if (_dto.EE_FromNAV != value) {
					_dto.EE_FromNAV = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public decimal EE_FromPositions { 
			get => _dto.EE_FromPositions;
			set {
				if (_dto.EE_FromPositions != value) {
					_dto.EE_FromPositions = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public decimal Effective_Exposure { 
			get => _dto.Effective_Exposure;
			set {
				if (_dto.Effective_Exposure != value) {
					_dto.Effective_Exposure = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public string UserCurrency { 
			get => _dto.UserCurrency;
			set {
				if (_dto.UserCurrency != value) {
					_dto.UserCurrency = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		/// <summary>
		/// Lifted != on decimal?: null over null is equal, but 0 over null differs, so it is stored
		/// and marks dirty.
		/// </summary>
		public decimal? EE_FromWalletBalance_UC { 
			get => _dto.EE_FromWalletBalance_UC;
			set {
				if (_dto.EE_FromWalletBalance_UC != value) {
					_dto.EE_FromWalletBalance_UC = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public decimal? EE_FromUPnL_UC { 
			get => _dto.EE_FromUPnL_UC;
			set {
				if (_dto.EE_FromUPnL_UC != value) {
					_dto.EE_FromUPnL_UC = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public decimal? EE_FromNAV_UC { 
			get => _dto.EE_FromNAV_UC;
			set {
				if (_dto.EE_FromNAV_UC != value) {
					_dto.EE_FromNAV_UC = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public decimal? EE_FromPositions_UC { 
			get => _dto.EE_FromPositions_UC;
			set {
				if (_dto.EE_FromPositions_UC != value) {
					_dto.EE_FromPositions_UC = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public decimal? Effective_Exposure_UC { 
			get => _dto.Effective_Exposure_UC;
			set {
				if (_dto.Effective_Exposure_UC != value) {
					_dto.Effective_Exposure_UC = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public MITEVEX.Models.EngineModels.CoinClassification Classification { 
			get => _dto.Classification; 
			set {
				if (_dto.Classification != value) {
					_dto.Classification = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		public decimal? Perc_EE { 
			get => _dto.Perc_EE;
			set {
				if (_dto.Perc_EE != value) {
					_dto.Perc_EE = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		/// <summary>
		/// Follows the same compare-then-mark rule as the data fields, so changing the identifier
		/// alone also marks the object dirty.
		/// </summary>
		public int UniqueId { 
			get => _dto.UniqueId;
			set {
				if (_dto.UniqueId != value) {
					_dto.UniqueId = value;
					if (!IsDirty) IsDirty = true;
				}
			}
		}
		/// <summary>
		/// Copying with an empty with-expression means callers can edit the result freely without
		/// affecting IsDirty or this object's values.
		/// </summary>
		public SWExposureDTO GetDTO() => _dto with { };
	}
}
