/*
 * Declares an empty class with no members, so its instances carry no data.
 */
namespace TEMImage.Features.Updater.Domain.Entities
{
  public class UpdateDialogInfo
  {
  }
}
