/*
 * Three outcomes: integrity not enforced, found intact, or found tampered.
 */
using System.Security.Cryptography;

namespace Service.Billing;

public enum IntegrityState { NotEnforced, Intact, Tampered }
