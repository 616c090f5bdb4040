/*
 * Collects the name, surname, email and optional affiliate code for the create-account
 * registration stage and checks them before the flow moves on. The constructor ties
 * CanNavigateNext to Email, Name and Surname, so it is true only when all three hold
 * non-whitespace text; AffiliateCode plays no part in it. ValidateEmail runs its checks in a fixed
 * order: required fields, email format, an existing-account lookup through the user service, then
 * the affiliate code if one was entered. Each failure replaces AuthenticationFeedback with a
 * failed OperationFeedback carrying a message and returns false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI.Binding.Generated.Interceptors;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using System;
using System.ComponentModel.DataAnnotations;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Registration
{
    using ReactiveUI;
    public partial class CreateAccountViewModel : ViewModelBase, IRegistrationStageViewModel
    {
        /// <summary>
        /// Used only inside ValidateEmail, for the existing-account lookup and the affiliate code
        /// check.
        /// </summary>
        private readonly IUserService _userService;

        [ObservableProperty]
        public partial string? Email { get; set; }

        [ObservableProperty]
        public partial string? Name { get; set; }

        [ObservableProperty]
        public partial string? Surname { get; set; }

        [ObservableProperty]
        private string? _affiliateCode;

        [ObservableProperty]
        public partial bool CanNavigateNext { get; set; }

        /// <summary>
        /// Starts as an empty OperationFeedback rather than null, so bindings have an object before
        /// any validation runs; ValidateEmail replaces it and never modifies it.
        /// </summary>
        [ObservableProperty]
        private OperationFeedback? _authenticationFeedback = new();

        public RegistrationDataViewModel RegistrationData { get; private set; }

        public RegistrationStage Stage => RegistrationStage.CreateAccount;
        public string Title { get; } = "Create an Account";

        public CreateAccountViewModel(IUserService userService, RegistrationDataViewModel registrationData)
        {
            _userService = userService;
            RegistrationData = registrationData;

            this.WhenAnyValue(
                x => x.Email,
                x => x.Name,
                x => x.Surname,
                (email, name, surname) =>
                    !string.IsNullOrWhiteSpace(email) &&
                    !string.IsNullOrWhiteSpace(name) &&
                    !string.IsNullOrWhiteSpace(surname))
                .BindTo(this, x => x.CanNavigateNext);
        }

        /// <summary>
        /// The first failed check wins, so a missing Email is reported even if Name is also
        /// missing; the service calls run only after all local checks pass.
        /// </summary>
        public async Task<bool> ValidateEmail()
        {
            // Only null or empty fails here, so a whitespace-only Name or Surname passes these
            // checks, even though CanNavigateNext stays false for it.
            if (string.IsNullOrEmpty(Email))
            {
                AuthenticationFeedback = new OperationFeedback()
                {
                    IsSuccessful = false,
                    Message = "Email Required"
                };
                return false;
            }
            else if (string.IsNullOrEmpty(Name))
            {
                AuthenticationFeedback = new OperationFeedback()
                {
                    IsSuccessful = false,
                    Message = "Name Required"
                };
                return false;
            }
            else if (string.IsNullOrEmpty(Surname))
            {
                AuthenticationFeedback = new OperationFeedback()
                {
                    IsSuccessful = false,
                    Message = "Surname Required"
                };
                return false;
            }

            // The attribute does a loose format test on the text only; it does not check whether
            // the address can receive mail.
            EmailAddressAttribute emailAttribute = new EmailAddressAttribute();
            if (!emailAttribute.IsValid(Email))
            {
                AuthenticationFeedback = new OperationFeedback()
                {
                    IsSuccessful = false,
                    Message = "Invalid Email"
                };
                return false;
            }

            // An exception from this call propagates out of ValidateEmail without setting any
            // feedback.
            var userExists = await _userService.UserExists(Email);
            if(userExists.Exists)
            {
                AuthenticationFeedback = new OperationFeedback()
                {
                    IsSuccessful = false,
                    Message = $"User already exists"
                };
                return false;
            }


            // A null or empty code skips the lookup entirely, while any non-empty code must be
            // confirmed by the service.
            if (!string.IsNullOrEmpty(AffiliateCode))
            {
                var affiliateCodeExists = await _userService.CheckAffiliateCodeStatus(AffiliateCode);
                if (!affiliateCodeExists)
                {
                    AuthenticationFeedback = new OperationFeedback()
                    {
                        IsSuccessful = false,
                        Message = $"Affiliate code is not valid"
                    };
                    return false;
                }
            }

            // Success leaves AuthenticationFeedback untouched, so a message from an earlier
            // failure stays until the next failure replaces it.
            return true;
        }



    }
}
