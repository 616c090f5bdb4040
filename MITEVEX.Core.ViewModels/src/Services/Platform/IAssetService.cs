/*
 * Reads packaged assets by URI: opens a stream, tests whether an asset exists, and lists assets
 * under a URI relative to an optional base. It also resolves theme-aware image names with an
 * optional fallback, and reads colour and double resources through bool-returning Try methods with
 * out values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MITEVEX.Core.ViewModels.ViewModels.Charts;

namespace MITEVEX.Core.ViewModels.Services.Platform;

public interface IAssetService
{
    string GetThemeAwareImageName(string fileName, string assembly, string? failoverImageName = null, bool tryOppositeThemeIfNotFound = false);
    Stream Open(Uri uri);
    bool Exists(Uri uri);
    IEnumerable<Uri> GetAssets(Uri uri, Uri? baseUri = null);

    bool TryGetColorAssetFromResource(string resourceName, out ColorAsset color);
    bool TryGetDoubleResource(string resourceName, bool darkTheme, out double value);
}
