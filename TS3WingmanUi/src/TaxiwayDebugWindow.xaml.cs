/*
 * Draws a top-down debug map of an airport scene onto a WPF canvas and shows the scene coordinates
 * under the cursor. PushSnapshot stores the latest roads and aircraft, recomputes the world
 * bounding box and redraws. ReloadGates and resizing only redraw, keeping the existing bounds.
 * Each Redraw clears the canvas, derives a scale and offsets that fit the bounds, then adds the
 * origin crosshair, roads, gates, ground aircraft and a stats line, in that order. Elements added
 * later draw on top. The mouse handler inverts the same mapping, so it depends on the values the
 * last Redraw left in the scale and offset fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TS3Wingman.Core;

namespace TS3Wingman.Ui;

public partial class TaxiwayDebugWindow : Window
{
    private readonly string _icao;
    private List<TerminalGateDto> _gates = [];
    private List<Ts3Road> _ts3Roads = [];
    /// <summary>
    /// Holds the latest snapshot; both ComputeBounds and DrawAircraft read its aircraft list.
    /// </summary>
    private Ts3Snapshot? _lastSnapshot;
    /// <summary>
    /// Starts at 1.0 so the cursor readout divides by a non-zero value before any successful
    /// Redraw.
    /// </summary>
    private double _scale = 1.0;

    public TaxiwayDebugWindow(string icao, List<TaxiwayFeatureDto> features)
    {
        InitializeComponent();
        _icao = icao;
        Title = $"Airport Map — {icao}";
        HeaderLabel.Text = icao ?? "";
        FooterLabel.Text = "Move cursor over the map to inspect coordinates.";
    }

    public void ReloadGates(List<TerminalGateDto> gates)
    {
        // Bounds are not recomputed here, so gates outside the last snapshot's box can land
        // off-canvas until the next PushSnapshot.
        _gates = gates ?? [];
        Redraw();
    }

    public void ReloadFeatures(List<TaxiwayFeatureDto> features, List<TaxiwayFeatureDto>? learned = null)
    {
        Redraw();
    }

    public void PushSnapshot(Ts3Snapshot snap)
    {
        _lastSnapshot = snap;
        _ts3Roads = snap.Roads;
        ComputeBounds();
        Redraw();
    }

    /// <summary>
    /// Until ComputeBounds runs these are all zero, so Redraw sees a zero span and leaves the
    /// canvas empty.
    /// </summary>
    private double _minX, _maxX, _minZ, _maxZ;
    private double _offX, _offZ;

    /// <summary>
    /// Grows the box from sentinel extremes over every road knot, gate and ground aircraft.
    /// </summary>
    private void ComputeBounds()
    {
        _minX = double.MaxValue; _maxX = double.MinValue;
        _minZ = double.MaxValue; _maxZ = double.MinValue;

        foreach (var r in _ts3Roads)
            foreach (var k in r.Knots)
            {
                if (k.X < _minX) _minX = k.X;
                if (k.X > _maxX) _maxX = k.X;
                if (k.Z < _minZ) _minZ = k.Z;
                if (k.Z > _maxZ) _maxZ = k.Z;
            }
        foreach (var g in _gates)
        {
            if (g.X < _minX) _minX = g.X;
            if (g.X > _maxX) _maxX = g.X;
            if (g.Z < _minZ) _minZ = g.Z;
            if (g.Z > _maxZ) _maxZ = g.Z;
        }

        var planes = _lastSnapshot?.Airplanes;
        if (planes != null)
        {
            foreach (var p in planes)
            {
                if (!IsGroundPlane(p)) continue;
                if (p.Pos.X < _minX) _minX = p.Pos.X;
                if (p.Pos.X > _maxX) _maxX = p.Pos.X;
                if (p.Pos.Z < _minZ) _minZ = p.Pos.Z;
                if (p.Pos.Z > _maxZ) _maxZ = p.Pos.Z;
            }
        }

        // If nothing was seen, the maxima are untouched, so a fixed 6000 by 6000 box around the
        // origin is used.
        if (_minX == double.MaxValue) { _minX = -3000; _maxX = 3000; _minZ = -3000; _maxZ = 3000; }
    }

    /// <summary>
    /// Only aircraft below 30 on Y and within 8000 of the origin on both X and Z count as on the
    /// ground, both for bounds and drawing.
    /// </summary>
    private static bool IsGroundPlane(Ts3Airplane p)
    {
        return p.Pos.Y < 30f
            && Math.Abs(p.Pos.X) < 8000f
            && Math.Abs(p.Pos.Z) < 8000f;
    }

    private double ToScreenX(double x) => x * _scale + _offX;
    /// <summary>
    /// Simplifies to 20 + (_maxZ - z) * _scale, flipping Z so _maxZ sits at the top margin; with
    /// _minZ = -100, _maxZ = 100 and scale 2, z = 100 maps to 20 and z = -100 to 420.
    /// </summary>
    private double ToScreenY(double z) => -z * _scale + _offZ + (_maxZ + _minZ) * _scale;

    private void MapCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    private void MapCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(MapCanvas);
        double worldX = (p.X - _offX) / _scale;
        // Inverts ToScreenY, so p.Y = 20 returns _maxZ.
        double worldZ = ((_maxZ + _minZ) * _scale + _offZ - p.Y) / _scale;
        FooterLabel.Text = $"Scene: ({worldX:F0}, {worldZ:F0})  ·  Scale: 1 px = {(1.0 / _scale):F1} m";
    }

    private void Redraw()
    {
        MapCanvas.Children.Clear();
        double w = MapCanvas.ActualWidth;
        double h = MapCanvas.ActualHeight;
        // Before layout the canvas has no size, so this pass draws nothing and waits for
        // SizeChanged.
        if (w <= 0 || h <= 0) return;

        double spanX = _maxX - _minX;
        double spanZ = _maxZ - _minZ;
        // A single point or a flat line of points gives a zero span and skips drawing, avoiding a
        // division by zero.
        if (spanX <= 0 || spanZ <= 0) return;

        // Keeps a 20 px margin on each side and the same scale on both axes; an 840 by 440 canvas
        // over a 2000 by 1000 box gives min(0.4, 0.4) = 0.4, shown as 1 px = 2.5 m.
        _scale = Math.Min((w - 40) / spanX, (h - 40) / spanZ);
        _offX = 20 - _minX * _scale;
        _offZ = 20 - _minZ * _scale;

        // Draw ARP crosshair at 0,0
        DrawArpCrosshair();

        // Draw roads
        DrawRoads();

        // Draw gates
        DrawGates();

        // Draw aircraft
        DrawAircraft();

        UpdateStats();
    }

    private void DrawArpCrosshair()
    {
        double arpX = ToScreenX(0);
        double arpY = ToScreenY(0);
        AddLine(arpX - 10, arpY, arpX + 10, arpY, Brushes.Red, 1.0);
        AddLine(arpX, arpY - 10, arpX, arpY + 10, Brushes.Red, 1.0);
    }

    private void DrawRoads()
    {
        var runwayFill = new SolidColorBrush(Color.FromRgb(230, 100, 200));
        // Frozen brushes cannot change, so WPF skips change tracking for them across many lines.
        runwayFill.Freeze();
        var taxiFill = new SolidColorBrush(Color.FromRgb(120, 120, 120));
        taxiFill.Freeze();
        var taxiArrow = new SolidColorBrush(Color.FromRgb(100, 170, 230));
        taxiArrow.Freeze();

        foreach (var r in _ts3Roads)
        {
            if (r.Knots.Count < 2) continue;
            SolidColorBrush brush;
            // Colour follows Type while thickness follows IsRunway, so the two can disagree for a
            // road.
            switch (r.Type)
            {
                case 1: brush = taxiArrow; break;
                case 2: brush = runwayFill; break;
                default: brush = taxiFill; break;
            }
            double thickness = r.IsRunway ? 3.0 : 2.0;
            for (int i = 0; i < r.Knots.Count - 1; i++)
            {
                var a = r.Knots[i]; var b = r.Knots[i + 1];
                AddLine(ToScreenX(a.X), ToScreenY(a.Z), ToScreenX(b.X), ToScreenY(b.Z), brush, thickness);
            }

            if (!string.IsNullOrEmpty(r.Name))
            {
                // Labels the middle knot, index 2 for both four and five knots.
                var mid = r.Knots[r.Knots.Count / 2];
                var label = new TextBlock
                {
                    Text = r.Name,
                    Foreground = brush,
                    FontSize = r.IsRunway ? 11 : 9,
                    FontWeight = r.IsRunway ? FontWeights.Bold : FontWeights.Normal,
                };
                Canvas.SetLeft(label, ToScreenX(mid.X) + 3);
                Canvas.SetTop(label, ToScreenY(mid.Z) + 3);
                MapCanvas.Children.Add(label);
            }
        }
    }

    private void DrawGates()
    {
        var dotBrush = new SolidColorBrush(Color.FromRgb(255, 184, 76));
        dotBrush.Freeze();
        foreach (var g in _gates)
        {
            // Gates whose name contains Static are skipped here and left out of the count in
            // UpdateStats.
            if (g.Name.Contains("Static", StringComparison.OrdinalIgnoreCase))
                continue;
            double sx = ToScreenX(g.X);
            double sy = ToScreenY(g.Z);
            var dot = new Ellipse { Width = 4, Height = 4, Fill = dotBrush };
            Canvas.SetLeft(dot, sx - 2);
            Canvas.SetTop(dot, sy - 2);
            MapCanvas.Children.Add(dot);
        }
    }

    private void DrawAircraft()
    {
        var planes = _lastSnapshot?.Airplanes;
        if (planes == null) return;

        var planeBrush = new SolidColorBrush(Color.FromRgb(80, 210, 120));
        planeBrush.Freeze();
        var labelBrush = new SolidColorBrush(Color.FromRgb(230, 240, 235));
        labelBrush.Freeze();

        foreach (var p in planes)
        {
            if (!IsGroundPlane(p)) continue;
            double sx = ToScreenX(p.Pos.X);
            double sy = ToScreenY(p.Pos.Z);

            var dot = new Ellipse { Width = 8, Height = 8, Fill = planeBrush };
            Canvas.SetLeft(dot, sx - 4);
            Canvas.SetTop(dot, sy - 4);
            MapCanvas.Children.Add(dot);

            // Heading line
            double hdgRad = p.HeadingDeg * Math.PI / 180.0;
            // Heading 0 points up the screen (toward larger Z) and 90 points right (+X), with a 20
            // px line.
            double hx = sx + Math.Sin(hdgRad) * 20;
            double hy = sy - Math.Cos(hdgRad) * 20;
            AddLine(sx, sy, hx, hy, planeBrush, 1.5);

            var label = new TextBlock
            {
                Text = p.Name,
                Foreground = labelBrush,
                FontSize = 10,
            };
            Canvas.SetLeft(label, sx + 6);
            Canvas.SetTop(label, sy + 6);
            MapCanvas.Children.Add(label);
        }
    }

    private void UpdateStats()
    {
        int runways = _ts3Roads.Count(r => r.IsRunway);
        int taxiways = _ts3Roads.Count(r => r.IsTaxiway);
        int terminalRoads = _ts3Roads.Count(r => r.Type == 1);
        // Counts only ground aircraft, matching what DrawAircraft shows.
        int planes = _lastSnapshot?.Airplanes.Count(IsGroundPlane) ?? 0;
        int gates = _gates.Count(g => !g.Name.Contains("Static", StringComparison.OrdinalIgnoreCase));
        // Writes the five counts as bare space-separated numbers, in this order.
        StatsLabel.Text = $"{runways} {taxiways} {terminalRoads} {planes} {gates}";
    }

    private void AddLine(double x1, double y1, double x2, double y2, Brush brush, double thickness)
    {
        var line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = thickness };
        MapCanvas.Children.Add(line);
    }
}
