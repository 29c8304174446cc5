/*
 * Runs account operations (sign up, email verification, sign in, password reset and change,
 * deletion, sign out and terms acceptance) against the licensing server and turns each reply into
 * an AccountResult. Most methods check their input locally first, so bad input fails without a
 * network call. Successful sign-in, verification and reset all go through Session, which starts
 * the shared LicensingSession, while deletion and sign out end it. CurrentAccount and
 * SignedOutBecause read straight from that session, and its Changed event is raised again as
 * AccountChanged.
 */
using Service.Licensing;

namespace Service.Billing;

/// <summary>
/// Shared.Contracts.Billing.IAccountService backed by the licensing server.
/// </summary>
public sealed class ServerAccountService : Shared.Contracts.Billing.IAccountService
{
	private readonly LicensingClient _client;
	private readonly LicensingSession _session;
	private readonly Action<string> _log;
	public ServerAccountService(LicensingClient client, LicensingSession session, Action<string> log = null)
	{
		_client = client; _session = session;
		// A null log becomes a no-op delegate, so every later _log call can skip a null check.
		_log = log ?? (_ => { });
		// Forwards every session change with this service as sender; the handler captures this, so
		// the session keeps the service reachable while subscribed.
		session.Changed += (_, _) => AccountChanged?.Invoke(this, EventArgs.Empty);
	}
	public Shared.Contracts.Billing.AccountProfile CurrentAccount { get { return _session.Account; } }
	public string SignedOutBecause { get { return _session.EndedBecause; } }
	public event EventHandler AccountChanged;
	public const string TermsRequired = "Agree to the Terms of Service and Privacy Policy to create an account.";
	public async Task<Shared.Contracts.Billing.AccountResult> SignUpAsync(string email, string password, bool acceptTerms, string name = null, CancellationToken cancellationToken = default)
	{
		// Checks run in order (email, password strength against that email, then terms) and the
		// first failure is returned. The request therefore always sends true for the terms flag.
		var invalid = BadEmail(email); if (invalid != null) return Bad(invalid);
		var weak = Shared.Licensing.CredentialPolicy.DescribePasswordProblem(password, email); if (weak != null) return Bad(weak);
		if (!acceptTerms) return Bad(TermsRequired);
		// Email and name are trimmed (a null name stays null), but the password is sent exactly as
		// given.
		var reply = await _client.PostAsync<Shared.Licensing.Api.AcceptedResponse>(AccountRoutes.SignUp, new Shared.Licensing.Api.SignUpRequest(email.Trim(), password, true, name?.Trim()), cancellationToken).ConfigureAwait(false);
		// Success carries no profile yet; NextStep is VerifyEmail, and the server's message is
		// preferred over the default one.
		return reply.Ok ? new Shared.Contracts.Billing.AccountResult(true, reply.Value?.Message ?? AccountMessages.AuthVerificationEmailSentMessage, null, Shared.Contracts.Billing.AccountNextStep.VerifyEmail) : Bad(reply.Message);
	}

	public async Task<bool> TermsOutdatedAsync(CancellationToken cancellationToken = default)
	{
		// With no token, this answers false without contacting the server.
		if (_session.Token == null) { return false; }
		var reply = await _client.GetAsync<Shared.Licensing.Api.AccountDto>(AccountRoutes.Account, cancellationToken).ConfigureAwait(false);
		// A failed reply or an empty body is treated as terms not outdated.
		return reply.Ok && reply.Value != null && reply.Value.TermsOutdated;
	}

	public async Task<Shared.Contracts.Billing.AccountResult> AcceptTermsAsync(CancellationToken cancellationToken = default)
	{
		// Only an existing Account is checked here, not the token; on success the current profile
		// is returned unchanged.
		if (_session.Account == null) { return Bad(AccountMessages.AuthNotSignedInMessage); }
		var reply = await _client.PostAsync<object>(AccountRoutes.AcceptTerms, null, cancellationToken).ConfigureAwait(false);
		return reply.Ok ? new Shared.Contracts.Billing.AccountResult(true, AccountMessages.AuthTermsAcceptedMessage, _session.Account) : Bad(reply.Message);
	}

	public async Task<Shared.Contracts.Billing.AccountResult> VerifyEmailAsync(string email, string code, CancellationToken cancellationToken = default)
	{
		// Keeps only ASCII digits, so "123 456" or "123-456" become "123456"; a null code becomes
		// empty and fails the length check below.
		var plain = new string((code ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
		// The failure keeps NextStep VerifyEmail so the caller stays on the verification step.
		if (plain.Length != 6) { return Bad(AccountMessages.AuthInvalidVerificationCodeMessage, Shared.Contracts.Billing.AccountNextStep.VerifyEmail); }
		var reply = await _client.PostAsync<Shared.Licensing.Api.SessionResponse>(AccountRoutes.VerifyEmail, new Shared.Licensing.Api.VerifyEmailRequest(email.Trim(), plain), cancellationToken).ConfigureAwait(false);
		return reply.Ok ? Session(reply.Value, AccountMessages.AuthEmailVerifiedMessage) : Bad(reply.Message, Shared.Contracts.Billing.AccountNextStep.VerifyEmail);
	}

	public async Task<Shared.Contracts.Billing.AccountResult> ResendVerificationAsync(string email, CancellationToken cancellationToken = default)
	{
		var reply = await _client.PostAsync<Shared.Licensing.Api.AcceptedResponse>(AccountRoutes.ResendVerify, new Shared.Licensing.Api.EmailRequest(email.Trim()), cancellationToken).ConfigureAwait(false);
		// Both outcomes point back to VerifyEmail, since resending only makes sense while
		// verification is pending.
		return reply.Ok ? new Shared.Contracts.Billing.AccountResult(true, reply.Value?.Message ?? AccountMessages.AuthVerificationEmailSentMessage, null, Shared.Contracts.Billing.AccountNextStep.VerifyEmail) : Bad(reply.Message, Shared.Contracts.Billing.AccountNextStep.VerifyEmail);
	}

	public async Task<Shared.Contracts.Billing.AccountResult> SignInAsync(string email, string password, CancellationToken cancellationToken = default)
	{
		var invalid = BadEmail(email); if (invalid != null) return Bad(invalid);
		if (string.IsNullOrEmpty(password)) { return Bad(AccountMessages.AuthEnterPasswordMessage); }
		var reply = await _client.PostAsync<Shared.Licensing.Api.SessionResponse>(AccountRoutes.SignIn, new Shared.Licensing.Api.SignInRequest(email.Trim(), password), cancellationToken).ConfigureAwait(false);
		if (reply.Ok) { return Session(reply.Value, AccountMessages.AuthWelcomeMessage); }
		// A 403 reply from sign-in is mapped to VerifyEmail as the next step; any other failure
		// has no next step.
		return reply.Status == System.Net.HttpStatusCode.Forbidden ? Bad(reply.Message, Shared.Contracts.Billing.AccountNextStep.VerifyEmail) : Bad(reply.Message);
	}

	public async Task<Shared.Contracts.Billing.AccountResult> RequestPasswordResetAsync(string email, CancellationToken cancellationToken = default)
	{
		var invalid = BadEmail(email); if (invalid != null) return Bad(invalid);
		var reply = await _client.PostAsync<Shared.Licensing.Api.AcceptedResponse>(AccountRoutes.ForgotPassword, new Shared.Licensing.Api.EmailRequest(email.Trim()), cancellationToken).ConfigureAwait(false);
		return reply.Ok ? new Shared.Contracts.Billing.AccountResult(true, reply.Value?.Message ?? AccountMessages.AuthPasswordResetSentMessage) : Bad(reply.Message);
	}

	public async Task<Shared.Contracts.Billing.AccountResult> ResetPasswordAsync(string email, string code, string newPassword, CancellationToken cancellationToken = default)
	{
		var plain = new string((code ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
		// Uses the same six-digit normalisation as VerifyEmailAsync, but this failure carries no
		// next step.
		if (plain.Length != 6) { return Bad(AccountMessages.AuthInvalidVerificationCodeMessage); }
		// Strength is judged against the supplied email; a successful reset signs the user in
		// through Session.
		var weak = Shared.Licensing.CredentialPolicy.DescribePasswordProblem(newPassword, email);
		if (weak != null) { return Bad(weak); }
		var reply = await _client.PostAsync<Shared.Licensing.Api.SessionResponse>(AccountRoutes.ResetPassword, new Shared.Licensing.Api.ResetPasswordRequest(email.Trim(), plain, newPassword), cancellationToken).ConfigureAwait(false);
		return reply.Ok ? Session(reply.Value, AccountMessages.AuthPasswordUpdatedMessage) : Bad(reply.Message);
	}

	public async Task<Shared.Contracts.Billing.AccountResult> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default)
	{
		// The profile is read once, so the policy check and the returned result both use the same
		// account.
		var account = _session.Account;
		if (account == null) { return Bad(AccountMessages.AuthNotSignedInMessage); }
		if (string.IsNullOrEmpty(currentPassword)) { return Bad(AccountMessages.AuthCurrentPasswordRequiredMessage); }
		// Password strength is checked against the signed-in account's email, since no email is
		// passed in.
		var weak = Shared.Licensing.CredentialPolicy.DescribePasswordProblem(newPassword, account.Email);
		if (weak != null) { return Bad(weak); }
		var reply = await _client.PostAsync<object>(AccountRoutes.ChangePassword, new Shared.Licensing.Api.ChangePasswordRequest(currentPassword, newPassword), cancellationToken).ConfigureAwait(false);
		return reply.Ok ? new Shared.Contracts.Billing.AccountResult(true, AccountMessages.AuthPasswordUpdatedMessage, account) : Bad(reply.Message);
	}

	public async Task<Shared.Contracts.Billing.AccountResult> DeleteAccountAsync(string password, CancellationToken cancellationToken = default)
	{
		if (_session.Account == null) { return Bad(AccountMessages.AuthNotSignedInMessage); }
		if (string.IsNullOrEmpty(password)) { return Bad(AccountMessages.AuthEnterPasswordToDeleteMessage); }
		var reply = await _client.PostAsync<object>(AccountRoutes.DeleteAccount, new Shared.Licensing.Api.DeleteAccountRequest(password), cancellationToken).ConfigureAwait(false);
		// The session is only ended after the server confirms the deletion; a failed reply leaves
		// the user signed in.
		if (!reply.Ok) return Bad(reply.Message);
		_log("account: deleted");
		_session.End(null);
		return new Shared.Contracts.Billing.AccountResult(true, AccountMessages.AuthAccountDeletedMessage);
	}

	public async Task SignOutAsync(CancellationToken cancellationToken = default)
	{
		// Without a token nothing happens and no request is sent.
		if (_session.Token != null)
		{
			// The reply is not inspected, so if the post returns at all the local session is ended
			// whatever the server answered.
			await _client.PostAsync<object>(AccountRoutes.SignOut, null, cancellationToken).ConfigureAwait(false);
			_session.End(null);
			_log(AccountMessages.AuthSignedOutLog);
		}
	}

	/// <summary>
	/// Builds the profile from the server's email and creation time only, stores it with the new
	/// token in the shared session (which raises AccountChanged through the forwarded event), and
	/// passes TermsOutdated through so the caller can prompt for acceptance.
	/// </summary>
	private Shared.Contracts.Billing.AccountResult Session(Shared.Licensing.Api.SessionResponse session, string message)
	{
		var account = new Shared.Contracts.Billing.AccountProfile(session.Account.Email, session.Account.CreatedAtUtc);
		_session.Start(session.SessionToken, account);
		_log(AccountMessages.AuthSignedInLog);
		return new Shared.Contracts.Billing.AccountResult(true, message, account, Shared.Contracts.Billing.AccountNextStep.None, session.Account.TermsOutdated);
	}
	/// <summary>
	/// Returns null for a valid email, otherwise the message to show.
	/// </summary>
	private static string BadEmail(string email) { return Shared.Licensing.CredentialPolicy.IsValidEmail(email) ? null : AccountMessages.AuthEnterValidEmailMessage; }
	/// <summary>
	/// Failure results never carry a profile; step defaults to None.
	/// </summary>
	private static Shared.Contracts.Billing.AccountResult Bad(string message, Shared.Contracts.Billing.AccountNextStep step = Shared.Contracts.Billing.AccountNextStep.None) { return new Shared.Contracts.Billing.AccountResult(false, message, null, step); }
}
