/*
 * Reads the text log that belongs to an inversion output, with IInversionPaths mapping the output
 * file path to the log path.
 */
using System.IO;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations
{
    /// <summary>
    /// Use case implementation for getting inversion log content
    /// </summary>
    public class GetInversionLogUseCase : IGetInversionLogUseCase
    {
        private readonly IInversionPaths _inversionPaths;

        public GetInversionLogUseCase(IInversionPaths inversionPaths)
        {
            _inversionPaths = inversionPaths;
        }

        /// <summary>
        /// Returns an empty string for a null or blank path and for a missing log file, so callers
        /// cannot tell these apart from an empty log.
        /// </summary>
        public string GetLog(string? outputFilePath)
        {
            if (string.IsNullOrWhiteSpace(outputFilePath))
            {
                return "";
            }

            string logDataPath = _inversionPaths.GetLogPath(outputFilePath);
            if (!File.Exists(logDataPath))
            {
                return "";
            }

            return File.ReadAllText(logDataPath);
        }
    }
}
