/*
 * Returns the available base-map options synchronously; it takes no arguments.
 */
using TEMImage.Features.Map.Domain.Entities;

namespace TEMImage.Features.Map.Domain.UseCases.Interfaces;

public interface IGetBaseMapOptionsUseCase
{
	IEnumerable<BaseMapOption> Execute();
}
