using Avalonia.Controls;

namespace MITEVEX.Views.Views.BotsProto;

public partial class SpreaderBotProtoView : UserControl
{
}
