/*
 * Wraps a received hello message with a checkbox state for the authorization list. FullName reads
 * the sender and formats it as first name, last name and user id, for example "First Last (42)".
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.Settings;

public class SelectableHelloMessageBufferArgs
{
    public SelectableHelloMessageBufferArgs(bool isChecked, HelloMessageBufferArgs helloMessageBufferArgs)
    {
        HelloMessageBufferArgs = helloMessageBufferArgs;
        IsChecked = isChecked;
    }

    public HelloMessageBufferArgs HelloMessageBufferArgs { get; }
    public bool IsChecked { get; set; }
    public string FullName => $"{HelloMessageBufferArgs.User.FirstName} {HelloMessageBufferArgs.User.LastName} ({HelloMessageBufferArgs.User.UserId})";
}
