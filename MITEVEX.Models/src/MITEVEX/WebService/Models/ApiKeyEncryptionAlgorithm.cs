/*
 * Three public-key algorithm choices for an API key, numbered from zero.
 */
namespace MITEVEX.WebService.Models;

public enum ApiKeyEncryptionAlgorithm
{
  ECDSA,
  MLDSA,
  RSA
}
