using System;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Platform;

/// <summary>메뉴가 부르는 일.</summary>
/// <param name="CheckForUpdates">업데이트 확인 동작.</param>
public sealed record AppMenuActions(Action CheckForUpdates);
