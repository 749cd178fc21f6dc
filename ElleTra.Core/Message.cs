namespace ElleTra;

/// <summary>
/// A single record shape serves every relay message type; unused fields stay null.
/// </summary>
public sealed record Message(string Type, string? Id = null, string? Proof = null, string? PublicKey = null,
    string? Name = null, string? Text = null, bool Control = false,
    string? Customer = null, string? WorkOrder = null, string? Reference = null,
    string? Version = null, string? Capabilities = null);
