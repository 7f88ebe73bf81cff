/*
 * Groups a canvas's contact, organization and account node lists, its connections and one separate
 * user node into a single immutable value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Models;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas.Models;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>
/// Record equality compares these list properties by reference, so two snapshots are equal only
/// when they hold the same list instances.
/// </summary>
internal sealed record CanvasSnapshot(
	IReadOnlyList<CapsuleNode> AllContactNodes,
	IReadOnlyList<OrganizationNode> OrganizationNodes,
	IReadOnlyList<CanvasConnection> Connections,
	IReadOnlyList<CapsuleNode> AccountNodes,
	CapsuleNode UserNode);
