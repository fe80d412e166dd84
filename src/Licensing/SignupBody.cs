/*
 * Immutable record pairing an email address with a password for signup.
 */
namespace C64UManager.Core.Licensing;

public sealed record SignupBody(string Email, string Password);
