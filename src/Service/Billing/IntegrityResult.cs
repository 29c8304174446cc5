namespace Service.Billing;

/// <summary>
/// The outcome of checking the store file.
///
/// <see cref="Detail"/> is an engineering diagnostic only.
/// </summary>
public sealed record IntegrityResult(IntegrityState State, string Detail);
