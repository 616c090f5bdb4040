/*
 * Holds one channel-and-moment sounding for filtering: dB/dt and std lists, transmitter current
 * and filtering reasons, all required at initialization but still settable afterwards.
 */
using System.Collections.Generic;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.BooleanFiltering
{
  public record FilterPointDto
  {
    public required ChannelType Channel { get; set; }

    public required MomentType Moment { get; set; }

    public required List<float> DBdt { get; set; }

    public required List<float> Std { get; set; }

    public required double TxCurrent { get; set; }

    public required List<FilteringReason> FilterReason { get; set; }
  }

}
