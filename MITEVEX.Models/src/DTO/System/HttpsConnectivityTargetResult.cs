/*
 * Outcome of probing one HTTPS endpoint: its order, category, optional exchange, label, address
 * and optional HTTP status.
 */
using System;
using System.Net;

using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.System;

public sealed record HttpsConnectivityTargetResult(
	int Order,
		HttpsConnectivityTargetCategory Category,
		ExchangeName? ExchangeName,
		string Label,
		Uri Endpoint,
		HttpsConnectivityTargetOutcome Outcome,
		HttpStatusCode? HttpStatusCode);
