namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>A mail address as shown on a mail card.</summary>
public sealed record MailCardAddress(string Address, bool IsFirstTime = false, bool NotOnScreen = false);

/// <summary>
/// Subject and sender of one message, with no address flags such as those on MailCardAddress.
/// </summary>
public sealed record MailCardSample(string Subject, string Sender);

/// <summary>A single attachment reference: path, bytes and identity.</summary>
public sealed record MailAttachmentRef(string Path, byte[] Data, string Identity);
