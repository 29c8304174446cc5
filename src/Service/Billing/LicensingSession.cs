/*
 * Holds the signed-in licensing session in memory and persists it through an encrypted per-user
 * store, loading any saved session on construction. State is read and written under one lock, and
 * Changed fires outside it after Start or after ending an active session.
 */
using Shared.Contracts.Billing;

namespace Service.Billing;

public sealed class LicensingSession
{
  readonly object gate = new object();
  readonly ProtectedJsonStore<LicensingSession.Stored> store;
  LicensingSession.Stored stored;
  string endedBecause;

  public event EventHandler Changed;

  public LicensingSession(string path)
  {
    this.store = new ProtectedJsonStore<LicensingSession.Stored>(path, "session");
    this.stored = this.store.Load();
  }

  public string Token
  {
    get
    {
      lock (this.gate)
        return this.stored?.Token;
    }
  }

  public AccountProfile Account
  {
    get
    {
      lock (this.gate)
        return this.stored == null ? null : new AccountProfile(this.stored.Email, this.stored.CreatedAtUtc);
    }
  }

  public void Start(string token, AccountProfile account)
  {
    lock (this.gate)
    {
      // account must be non-null; a new session clears the earlier end reason.
      this.stored = new LicensingSession.Stored(token, account.Email, account.CreatedAtUtc);
      this.endedBecause = null;
      this.store.Save(this.stored);
    }
    EventHandler changed = this.Changed;
    if (changed == null)
      return;
    changed(this, EventArgs.Empty);
  }

  public string EndedBecause
  {
    get
    {
      lock (this.gate)
        return this.endedBecause;
    }
  }

  public void End(string because = null)
  {
    bool wasActive;
    lock (this.gate)
    {
      wasActive = this.stored != null;
      this.stored = null;
      // Ending with no session keeps the earlier reason and raises no event, though the store is
      // still cleared.
      if (wasActive)
        this.endedBecause = because;
      this.store.Clear();
    }
    if (!wasActive)
      return;
    EventHandler changed = this.Changed;
    if (changed == null)
      return;
    changed(this, EventArgs.Empty);
  }

  sealed record Stored(
    string Token,
    string Email,
    DateTimeOffset CreatedAtUtc);
}
