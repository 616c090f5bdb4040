/*
 * Contract that every registration stage implements; NavigateNextText is a default member
 * returning "Next", which an implementing class can replace.
 */
namespace MITEVEX.ViewModels.ViewModels.Authentication.Registration;

public interface IRegistrationStageViewModel
{
    public RegistrationStage Stage { get; }

    public bool CanNavigateNext { get; set; }

    public string Title { get; }

    public string NavigateNextText => "Next";
}
