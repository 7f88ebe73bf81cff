using Microsoft.Extensions.Logging;

namespace Lanrera.Windows.Logger;

/* One sealed logger per category. Each carries its category so a single output
   provider can route it to its own file. */

public sealed class AuthLogger     : CategoryLogger { public AuthLogger(ILoggerFactory f)     : base(f.CreateLogger("Auth"), "auth") { } }
/// <summary>
/// The second argument is the LoggerManager key; it must match the keys in _categoryLevels, such as
/// "imap".
/// </summary>
public sealed class ImapLogger     : CategoryLogger { public ImapLogger(ILoggerFactory f)     : base(f.CreateLogger("IMAP"), "imap") { } }
public sealed class WorkflowLogger : CategoryLogger { public WorkflowLogger(ILoggerFactory f) : base(f.CreateLogger("Workflow"), "workflow") { } }
/// <summary>
/// The provider name is "App" but the level key is "general", so level overrides must use
/// "general".
/// </summary>
public sealed class AppLogger      : CategoryLogger { public AppLogger(ILoggerFactory f)      : base(f.CreateLogger("App"), "general") { } }
public sealed class CoreDataLogger : CategoryLogger { public CoreDataLogger(ILoggerFactory f) : base(f.CreateLogger("Data"), "coredata") { } }
