namespace MITEVEX.WebService.Models;

public enum Permission
{
  DBUpload,
  BotFatherMenuItem,
  VALR,
  Testing,
  TheBusyBastard,
  MarkSaysNo,
  TestExchange,
  DebuggingMenu,
  SimExchange,
  CanChangeBufferDiscardWork,
  // Makes the user exempt from signing builder codes.
  IsExemptFromSigningBuilderCodes = 11,
  /// <summary>
  /// Numbering continues from 11: this is 12, BinanceFeeBurn 13; 10 is unused.
  /// </summary>
  CustomMenuItem,
  BinanceFeeBurn,

  // Names other parts of the program give these values, and values only they use.
  ExemptFromBuilderCodes = IsExemptFromSigningBuilderCodes,
  AccessPaidAccounts = 14,
  OrgModeEnabled = 15
}
