/*
 * Holds one attached image: a unique id, its file name and its raw bytes.
 */
using System;
using Lanrera.Windows.AppStatus.Diagnostics;
using Lanrera.Windows.Insights;
using Serilog;

namespace Lanrera.Windows.Views.MainUI.Toolbar;

public sealed record FeedbackAttachment(Guid Id, string FileName, byte[] Data);
