/*
 * Plain classes that System.Text.Json fills from Zerion API responses, with each C# property
 * mapped to its snake_case JSON key by JsonPropertyName. A collection response wraps a list of
 * resources plus links, and its Next link drives paging. Wallet positions and NFT positions each
 * carry an attributes object and a relationships block that points at related chain, fungible,
 * NFT, collection and dapp resources. Many nested objects start as fresh instances, so when a key
 * is missing from the JSON the reader finds an empty object instead of null. Media, content and
 * metadata objects have no such default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.Zerion;

/// <summary>
/// Images of an NFT collection; either stays null when its key is absent.
/// </summary>
public class ZerionCollectionContent
{
	[JsonPropertyName("icon")]
	public ZerionMedia Icon { get; set; }

	[JsonPropertyName("banner")]
	public ZerionMedia Banner { get; set; }
}

/// <summary>
/// Only Chain is pre-created, so Fungible, Nft, NftCollection and Dapp stay null when their keys
/// are absent and must be checked before use.
/// </summary>
public class ZerionRelationships
{
	[JsonPropertyName("fungible")]
	public ZerionRelationship Fungible { get; set; }

	[JsonPropertyName("nft")]
	public ZerionRelationship Nft { get; set; }

	/// <summary>
	/// Uses the flexible identifier so that a numeric id here can still be deserialized.
	/// </summary>
	[JsonPropertyName("nft_collection")]
	public ZerionFlexibleRelationship NftCollection { get; set; }

	[JsonPropertyName("dapp")]
	public ZerionRelationship Dapp { get; set; }

	/// <summary>
	/// The default instance lets ValidateApiKey read Relationships.Chain.Data.Id without a null
	/// check when the key is missing.
	/// </summary>
	[JsonPropertyName("chain")]
	public ZerionRelationship Chain { get; set; } = new ZerionRelationship();
}

/// <summary>
/// Links and Data both default to empty instances, so reading Data.Id yields "" rather than failing
/// when no data key arrives.
/// </summary>
public class ZerionRelationship
{
	[JsonPropertyName("links")]
	public ZerionLinks Links { get; set; } = new ZerionLinks();

	[JsonPropertyName("data")]
	public ZerionResourceIdentifier Data { get; set; } = new ZerionResourceIdentifier();
}

/// <summary>
/// Same shape as ZerionRelationship, but its identifier accepts an id of any JSON type.
/// </summary>
public class ZerionFlexibleRelationship
{
	[JsonPropertyName("links")]
	public ZerionLinks Links { get; set; } = new ZerionLinks();

	[JsonPropertyName("data")]
	public ZerionFlexibleResourceIdentifier Data { get; set; } = new ZerionFlexibleResourceIdentifier();
}

/// <summary>
/// Both strings default to "", so a missing key reads as empty rather than null.
/// </summary>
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
	/// <summary>
	/// JsonElement keeps whatever token arrived, string or number; when the key is absent its
	/// ValueKind is Undefined, so check ValueKind before reading it as a string.
	/// </summary>
	[JsonPropertyName("id")]
	public JsonElement Id { get; set; }

	[JsonPropertyName("type")]
	public string Type { get; set; } = "";
}

/// <summary>
/// Errors defaults to an empty list, so a body without an errors key still enumerates safely.
/// </summary>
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

/// <summary>
/// A page of a collection: its resources and the link to the next page.
/// </summary>
public class ZerionCollectionResponse<T>
{
	/// <summary>
	/// The default instance lets GetAllPages read Links.Next unconditionally; a null or blank Next
	/// ends paging.
	/// </summary>
	[JsonPropertyName("links")]
	public ZerionLinks Links { get; set; } = new ZerionLinks();

	/// <summary>
	/// TryHandlePendingResponse also copies this list when the status is 202.
	/// </summary>
	[JsonPropertyName("data")]
	public List<T> Data { get; set; } = new List<T>();
}

/// <summary>
/// All three links stay null when absent; GetNextEndpoint resolves Next against the API host.
/// </summary>
public class ZerionLinks
{
	[JsonPropertyName("self")]
	public string Self { get; set; }

	[JsonPropertyName("related")]
	public string Related { get; set; }

	[JsonPropertyName("next")]
	public string Next { get; set; }
}

public class ZerionMedia
{
	[JsonPropertyName("url")]
	public string Url { get; set; }

	[JsonPropertyName("content_type")]
	public string ContentType { get; set; }
}

/// <summary>
/// A fungible holding of the wallet: in the wallet, staked, lent, borrowed, or a reward.
/// </summary>
public class ZerionPosition
{
	[JsonPropertyName("type")]
	public string Type { get; set; } = "";

	[JsonPropertyName("id")]
	public string Id { get; set; } = "";

	[JsonPropertyName("attributes")]
	public ZerionPositionAttributes Attributes { get; set; } = new ZerionPositionAttributes();

	[JsonPropertyName("relationships")]
	public ZerionRelationships Relationships { get; set; } = new ZerionRelationships();
}

public class ZerionPositionAttributes
{
	[JsonPropertyName("name")]
	public string Name { get; set; }

	[JsonPropertyName("protocol")]
	public string Protocol { get; set; }

	[JsonPropertyName("position_type")]
	public string PositionType { get; set; }

	/// <summary>
	/// Defaults to an instance, so Quantity.Numeric reads "" when the key is missing.
	/// </summary>
	[JsonPropertyName("quantity")]
	public ZerionQuantity Quantity { get; set; } = new ZerionQuantity();

	/// <summary>
	/// Nullable, so a JSON null or a missing value stays null instead of becoming zero.
	/// </summary>
	[JsonPropertyName("value")]
	public decimal? Value { get; set; }

	[JsonPropertyName("price")]
	public decimal? Price { get; set; }

	[JsonPropertyName("fungible_info")]
	public ZerionFungibleInfo FungibleInfo { get; set; } = new ZerionFungibleInfo();

	[JsonPropertyName("application_metadata")]
	public ZerionApplicationMetadata ApplicationMetadata { get; set; }
}

public class ZerionQuantity
{
	/// <summary>
	/// The amount as a decimal string, e.g. "1.500000".
	/// </summary>
	[JsonPropertyName("numeric")]
	public string Numeric { get; set; } = "";

	/// <summary>
	/// Read as an int; a missing key gives 0.
	/// </summary>
	[JsonPropertyName("decimals")]
	public int Decimals { get; set; }
}

public class ZerionFungibleInfo
{
	[JsonPropertyName("name")]
	public string Name { get; set; }

	[JsonPropertyName("symbol")]
	public string Symbol { get; set; }

	[JsonPropertyName("icon")]
	public ZerionMedia Icon { get; set; }
}

public class ZerionApplicationMetadata
{
	[JsonPropertyName("name")]
	public string Name { get; set; }

	[JsonPropertyName("url")]
	public string Url { get; set; }
}

/// <summary>
/// An NFT the wallet holds.
/// </summary>
public class ZerionNftPosition
{
	[JsonPropertyName("type")]
	public string Type { get; set; } = "";

	[JsonPropertyName("id")]
	public string Id { get; set; } = "";

	[JsonPropertyName("attributes")]
	public ZerionNftPositionAttributes Attributes { get; set; } = new ZerionNftPositionAttributes();

	[JsonPropertyName("relationships")]
	public ZerionRelationships Relationships { get; set; } = new ZerionRelationships();
}

/// <summary>
/// NftInfo and CollectionInfo default to instances; the media inside them can still be null.
/// </summary>
public class ZerionNftPositionAttributes
{
	/// <summary>
	/// How many of the token the wallet holds, as a decimal string.
	/// </summary>
	[JsonPropertyName("amount")]
	public string Amount { get; set; } = "";

	/// <summary>
	/// Price and Value are nullable, so an unpriced token stays null rather than 0.
	/// </summary>
	[JsonPropertyName("price")]
	public decimal? Price { get; set; }

	[JsonPropertyName("value")]
	public decimal? Value { get; set; }

	[JsonPropertyName("nft_info")]
	public ZerionNftInfo NftInfo { get; set; } = new ZerionNftInfo();

	[JsonPropertyName("collection_info")]
	public ZerionCollectionInfo CollectionInfo { get; set; } = new ZerionCollectionInfo();
}

public class ZerionNftInfo
{
	[JsonPropertyName("contract_address")]
	public string ContractAddress { get; set; }

	/// <summary>
	/// Kept as a string, whatever size the token id is.
	/// </summary>
	[JsonPropertyName("token_id")]
	public string TokenId { get; set; }

	[JsonPropertyName("name")]
	public string Name { get; set; }

	/// <summary>
	/// Content is pre-created, but its Preview and Detail stay null when absent.
	/// </summary>
	[JsonPropertyName("content")]
	public ZerionNftContent Content { get; set; } = new ZerionNftContent();
}

public class ZerionNftContent
{
	[JsonPropertyName("preview")]
	public ZerionMedia Preview { get; set; }

	[JsonPropertyName("detail")]
	public ZerionMedia Detail { get; set; }
}

public class ZerionCollectionInfo
{
	[JsonPropertyName("name")]
	public string Name { get; set; }

	[JsonPropertyName("description")]
	public string Description { get; set; }

	/// <summary>
	/// Unlike NftInfo.Content, this has no default and is null when absent.
	/// </summary>
	[JsonPropertyName("content")]
	public ZerionCollectionContent Content { get; set; }
}
