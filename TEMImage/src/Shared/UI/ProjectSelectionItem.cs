/*
 * Pairs a project id with a name, and ToString shows the name, for example in list controls.
 */
namespace TEMImage.Shared.UI
{
    public class ProjectSelectionItem
    {
        public int ProjectId { get; set; }
        public string ProjectName { get; set; } = string.Empty;
        public override string ToString() => ProjectName;
    }

}
