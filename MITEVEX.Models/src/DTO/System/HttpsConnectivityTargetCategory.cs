/*
 * Kind of HTTPS probe target; PublicHttps is an alias of Public.
 */
namespace MITEVEX.Models.DTO.System;

public enum HttpsConnectivityTargetCategory
{
    Public = 0,
    Exchange = 1,
    PublicHttps = Public,
}
