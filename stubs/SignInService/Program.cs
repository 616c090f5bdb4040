// Starts the sign-in and billing web service stand-in (see SignInServiceApp.cs); it logs the
// address it listens on.
SignInService.SignInServiceApp.Build(args).Run();
