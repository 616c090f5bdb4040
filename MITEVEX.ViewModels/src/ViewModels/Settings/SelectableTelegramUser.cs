/*
 * Pairs a TelegramUser with a checkbox state. FullName uses the same "First Last (42)" format as
 * the hello-message wrapper, but reads the user directly.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.Settings;

public class SelectableTelegramUser
{
    public SelectableTelegramUser(bool isChecked, TelegramUser telegramUser)
    {
        TelegramUser = telegramUser;
        IsChecked = isChecked;
    }

    public TelegramUser TelegramUser { get; }
    public bool IsChecked { get; set; }
    public string FullName => $"{TelegramUser.FirstName} {TelegramUser.LastName} ({TelegramUser.UserId})";
}
