using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

public sealed record SharedConnectionReceiptResult(
    SharedConnectionReference Reference,
    SharedConnectionReceipt Receipt);

/// <summary>
/// Keeps the state the reference had before it was withdrawn.
/// </summary>
public sealed record SharedConnectionWithdrawal(
    SharedConnectionReference Reference,
    SharedConnectionReferenceState Previous);
