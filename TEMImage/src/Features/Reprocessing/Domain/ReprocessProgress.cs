using System;

namespace TEMImage.Features.Reprocessing.Domain;

/// <summary>Progress report emitted by <see cref="Domain.UseCases.Interfaces.IReprocessProjectUseCase"/>.</summary>
public readonly record struct ReprocessProgress(ReprocessStage Stage, double Fraction, int Current = 0, int Total = 0);
