/*
 * Builds a read-only mini preview of a workflow graph from its node positions and connections. Of
 * maps each node to a dot whose colour and glyph come from its node type. It then turns each
 * connection into a line between the positions of its two nodes. GraphPreview derives the
 * coordinate extent from the dots.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.Views.Workflow.NodeUI;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.Model;

// ReadOnly-Mini-Vorschau eines Workflows: Node-Dots plus Edges, maßstabsgetreu
// aus den Node-Koordinaten. Nur-Lese-Projektion, die Datei wird nicht
// verändert. Die Farben kommen aus WorkflowNodeTypeUI.ColorHex.
public sealed record GraphNodeDot(
    double X,
    double Y,
    string ColorHex,
    string Glyph,
    // Optionaler Text-Glyph.
    string Symbol = "");

public sealed record GraphEdgeLine(double FromX, double FromY, double ToX, double ToY);

public sealed record GraphPreview(
    IReadOnlyList<GraphNodeDot> Nodes,
    IReadOnlyList<GraphEdgeLine> Edges)
{
    // Min-X/Min-Y und Max-X/Max-Y der Node-Ausdehnung (0 bei leerem Graph).
    public (double X, double Y, double W, double H) Bounds
    {
        // W and H hold the largest X and Y as absolute coordinates, not a width or height: dots at
        // (10,20) and (50,5) yield (10,5,50,20).
        get
        {
            if (Nodes.Count == 0)
            {
                return (0, 0, 0, 0);
            }

            double minX = Nodes.Min(n => n.X);
            double minY = Nodes.Min(n => n.Y);
            double maxX = Nodes.Max(n => n.X);
            double maxY = Nodes.Max(n => n.Y);
            return (minX, minY, maxX, maxY);
        }
    }
}

public static class WorkflowGraphPreview
{
    public static GraphPreview Of(WorkflowDefinition workflow)
    {
        // Dots keep the order of workflow.Nodes, and ToList materialises them once so Bounds does
        // not re-run the projection.
        var nodes = workflow.Nodes.Select(n => new GraphNodeDot(
            n.Position.X,
            n.Position.Y,
            WorkflowNodeTypeUI.ColorHex(n.NodeType),
            NodeIconGlyph.GlyphFor(n.NodeType),
            NodeIconGlyph.SymbolFor(n.NodeType))).ToList();

        var edges = new List<GraphEdgeLine>();
        foreach (var conn in workflow.Connections)
        {
            // A connection whose From or To id matches no node is skipped instead of throwing;
            // with duplicate ids the first matching node wins.
            var from = workflow.Nodes.FirstOrDefault(n => n.Id == conn.FromNodeId);
            var to = workflow.Nodes.FirstOrDefault(n => n.Id == conn.ToNodeId);
            if (from is not null && to is not null)
            {
                edges.Add(new GraphEdgeLine(from.Position.X, from.Position.Y, to.Position.X, to.Position.Y));
            }
        }

        return new GraphPreview(nodes, edges);
    }
}
