/*
 * Declares a public class with no members, fields or behaviour, so instances carry no state.
 */
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Features.Map.Domain.ValueObjects;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Lang;

namespace TEMImage.Features.Map.Domain.UseCases.Interfaces;

public class IMapCustomizationUseCase
{
    
}
