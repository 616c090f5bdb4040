/*
 * Exposes the fixed source name "LupusInversion" as a public constant.
 */
using System.Text.Json;
using TEMImage.Features.LupusInversion.Domain.Entities;

namespace TEMImage.Features.LupusInversion.Data;

public class LupusInversionDatabaseSource
{
    public const string SourceName = "LupusInversion";
}
