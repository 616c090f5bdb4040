using System.Collections.Generic;
using System.Threading.Tasks;
using TEMImage.Shared.UI;

namespace TEMImage.Shared.Services.Interfaces;

/// <summary>The workspace's projects as items to pick from.</summary>
public interface IProjectSelectionService
{
    Task<IReadOnlyList<ProjectSelectionItem>> GetAllProjectsAsync();
}
