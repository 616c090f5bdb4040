using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.Zerion;

public class ZerionCollectionContent
{
	[JsonPropertyName("icon")]
	public ZerionMedia Icon { get; set; }

	[JsonPropertyName("banner")]
	public ZerionMedia Banner { get; set; }
}

public class ZerionRelationships
{
	[JsonPropertyName("fungible")]
	public ZerionRelationship Fungible { get; set; }

	[JsonPropertyName("nft")]
	public ZerionRelationship Nft { get; set; }

	[JsonPropertyName("nft_collection")]
	public ZerionFlexibleRelationship NftCollection { get; set; }

	[JsonPropertyName("dapp")]
	public ZerionRelationship Dapp { get; set; }

	[JsonPropertyName("chain")]
	public ZerionRelationship Chain { get; set; } = new ZerionRelationship();
}

public class ZerionRelationship
{
	[JsonPropertyName("links")]
	public ZerionLinks Links { get; set; } = new ZerionLinks();

	[JsonPropertyName("data")]
	public ZerionResourceIdentifier Data { get; set; } = new ZerionResourceIdentifier();
}

public class ZerionFlexibleRelationship
{
	[JsonPropertyName("links")]
	public ZerionLinks Links { get; set; } = new ZerionLinks();

	[JsonPropertyName("data")]
	public ZerionFlexibleResourceIdentifier Data { get; set; } = new ZerionFlexibleResourceIdentifier();
}

public class ZerionResourceIdentifier
{
	[JsonPropertyName("type")]
	public string Type { get; set; } = "";

	[JsonPropertyName("id")]
	public string Id { get; set; } = "";
}

/// <summary>
/// Zerion documents flexible relationship identifiers but some individual endpoints return them as integers.
/// Keep the identifier opaque rather than forcing non-address identifiers through string conversion.
/// </summary>
public class ZerionFlexibleResourceIdentifier
{
	[JsonPropertyName("id")]
	public JsonElement Id { get; set; }

	[JsonPropertyName("type")]
	public string Type { get; set; } = "";
}

public class ZerionErrorResponse
{
	[JsonPropertyName("errors")]
	public List<ZerionError> Errors { get; set; } = new List<ZerionError>();
}

public class ZerionError
{
	[JsonPropertyName("title")]
	public string Title { get; set; } = "";

	[JsonPropertyName("detail")]
	public string Detail { get; set; } = "";
}
