/*
 * Two enums: the screen corner and the target screen for a toast.
 */
namespace MITEVEX.WebService.Models.Enums;

public enum ToastPosition
{
  TopLeft,
  TopRight,
  BottomLeft,
  BottomRight
}

public enum ToastScreen
{
  PrimaryMonitor,
  MainIxnorenScreen,
  CursorLocation
}
