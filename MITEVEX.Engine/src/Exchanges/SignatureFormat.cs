/*
 * Output encodings for request signatures: Base64, lowercase hex, or hex without dashes.
 */
namespace MITEVEX.Engine.Exchanges;

public enum SignatureFormat
{
    Base64, HexLowercase, HexWithoutDashes
}
