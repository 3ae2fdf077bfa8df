/*
 * Reads and changes the active viewport's construction plane, and reshapes a component and
 * connection list into the payload of another command found by name. Each handler takes a JObject
 * of parameters and returns an anonymous result object. The viewport handlers throw when no view
 * is active, redraw after setting a plane, and return the axes read back from it. RegisterCommand
 * fills the shared _handlers table that GenerateGhDefinition looks up, and can also mark a command
 * read-only.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
namespace RhinoElnerio;

public static partial class CommandHandler
{
    private static object GenerateGhDefinition(JObject p)
    {
        var components = p["components"] as JArray;
        var connections = p["connections"] as JArray;
        var description = p["description"]?.ToString() ?? "";

        if (components is null || components.Count == 0)
            return new { success = false, message = "No components provided." };

        // Builds one wire endpoint from the connection's side-prefixed fields; for example, side
        // "from" copies from_component and from_param into nickname and param.
        JObject End(JToken c, string side) => new JObject { ["nickname"] = c[side + "_component"], ["param"] = c[side + "_param"] };
        var wires = new JArray();
        // A missing connections array counts as empty, so components with no wires still go
        // through.
        foreach (var c in connections ?? new JArray()) wires.Add(new JObject { ["from"] = End(c, "from"), ["to"] = End(c, "to") });
        var ghJson = new JObject { ["additions"] = components, ["connections"] = wires };

        try
        {
            // An unregistered name makes this lookup throw, and the catch reports it as
            // success=false, just like a failure inside the handler.
            var result = _handlers["create_grasshopper_definition_from_json"](ghJson);
            return new { success = true, result, generated_description = description };
        }
        catch (Exception ex)
        {
            return new { success = false, error = ex.Message, description };
        }
    }

    private static object GetCPlane(JObject p)
    {
        var view = Doc.Views.ActiveView
            ?? throw new InvalidOperationException("No active viewport.");

        var plane = view.ActiveViewport.ConstructionPlane();
        return new
        {
            origin = new[] { plane.Origin.X, plane.Origin.Y, plane.Origin.Z },
            x_axis = new[] { plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z },
            y_axis = new[] { plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z },
            z_axis = new[] { plane.ZAxis.X, plane.ZAxis.Y, plane.ZAxis.Z }
        };
    }

    private static object SetCPlane(JObject p)
    {
        var origin = GetPoint(Require(p, "origin"));
        var xAxis = GetVector(Require(p, "x_axis"));
        var yAxis = GetVector(Require(p, "y_axis"));

        var view = Doc.Views.ActiveView
            ?? throw new InvalidOperationException("No active viewport.");

        // The returned axes are read back from the plane rather than echoed from the input, so
        // they show whatever the constructor made of the given vectors.
        var plane = new Plane(origin, xAxis, yAxis);
        view.ActiveViewport.SetConstructionPlane(plane);
        view.Redraw();

        return new
        {
            origin = new[] { plane.Origin.X, plane.Origin.Y, plane.Origin.Z },
            x_axis = new[] { plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z },
            y_axis = new[] { plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z }
        };
    }

    private static object SetCPlaneToWorld(JObject p)
    {
        // Lowercasing lets "Top" or "TOP" match, and the lowercased name is what gets returned.
        var planeName = Require(p, "plane_name").ToString()!.ToLowerInvariant();
        var view = Doc.Views.ActiveView
            ?? throw new InvalidOperationException("No active viewport.");

        Plane cplane;
        switch (planeName)
        {
            case "top":
                cplane = Plane.WorldXY;
                break;
            case "front":
                // X cross Z gives (0,-1,0), so this plane's normal points along world -Y.
                cplane = new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis);
                break;
            case "right":
                // Y cross Z gives (1,0,0), so this plane's normal points along world +X.
                cplane = new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
                break;
            default:
                throw new ArgumentException($"Unknown plane: '{planeName}'. Use Top, Front, or Right.");
        }

        view.ActiveViewport.SetConstructionPlane(cplane);
        view.Redraw();
        return new { plane_name = planeName };
    }

    private static object SetCPlaneTo3Points(JObject p)
    {
        var origin = GetPoint(Require(p, "origin"));
        var xPoint = GetPoint(Require(p, "x_point"));
        var yPoint = GetPoint(Require(p, "y_point"));

        var view = Doc.Views.ActiveView
            ?? throw new InvalidOperationException("No active viewport.");

        var xAxis = xPoint - origin;
        // The x axis must be unit length before the projection below, or the amount subtracted
        // from y is scaled by its length squared.
        xAxis.Unitize();

        var yAxis = yPoint - origin;
        // Multiply of two vectors is their dot product, so this removes y's component along x. For
        // example, origin (0,0,0), x_point (2,0,0) and y_point (1,1,0) give x (1,0,0), and y
        // becomes (1,1,0) minus 1·(1,0,0), which is (0,1,0).
        yAxis = yAxis - Vector3d.Multiply(Vector3d.Multiply(yAxis, xAxis), xAxis);
        yAxis.Unitize();

        var plane = new Plane(origin, xAxis, yAxis);
        view.ActiveViewport.SetConstructionPlane(plane);
        view.Redraw();

        return new
        {
            origin = new[] { plane.Origin.X, plane.Origin.Y, plane.Origin.Z },
            x_axis = new[] { plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z },
            y_axis = new[] { plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z }
        };
    }

    /// <summary>
    /// This is false when there is no current turn, and true only when that turn owns undo.
    /// </summary>
    internal static bool SuppressPerToolUndo => BridgeExecution.CurrentTurn?.OwnsUndo ?? false;

    internal static void RegisterCommand(string name, Func<JObject, object?> handler, bool readOnly = false)
    {
        // Registering the same name again replaces the handler, while readOnly=false never clears
        // an earlier read-only mark.
        _handlers[name] = handler;
        if (readOnly)
            ReadOnlyCommands.Add(name);
    }
}
