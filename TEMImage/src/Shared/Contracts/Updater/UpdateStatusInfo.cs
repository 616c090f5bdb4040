/*
 * Updater result holding the latest allowed and latest published version strings; IsSuccessful is
 * true unless set otherwise.
 */
namespace TEMImage.Shared.Contracts.Updater;

public sealed record UpdateStatusInfo(
    string LatestAllowedVersion,
    string LatestPublishedVersion,
    bool IsSuccessful = true);
