/*
 * Draws a small animated bull figure from fixed vector paths, scaled to 0.38 of its design
 * coordinates. Draw builds each frame in order: optional speed lines and bounce, back legs, the
 * pivoting curve and tuft, the body and head shapes, then front legs, so later parts cover earlier
 * ones. Leg and the pivoting piece each rotate a path about a pivot by a cosine of the elapsed
 * seconds. DrawPath holds the shapes by index and either fills or strokes them.
 */
namespace RhinoElnerio.UI;

using System;
using Eto.Drawing;
using Rhino.UI;

internal static class RunningBull
{
  /// <summary>
  /// When moving is false, nothing rotates or shifts and seconds has no effect, so every part is
  /// drawn at rest.
  /// </summary>
  internal static void Draw(Graphics g, Color accent, Color background, double seconds, bool moving)
  {
    g.SaveTransform();
    try
    {
      g.ScaleTransform(0.38f);
      if (moving)
      {
        // This is the phase of the 0.64-second stride, from 0 up to 1 for nonnegative seconds. For
        // example, 0.32 s gives 0.5, which shifts the lines by 3 − 4.5 = −1.5 and blends them 0.35
        // of the way toward the accent colour, the peak. At both ends of the cycle they fade to
        // the background colour.
        double glideSeconds = seconds % 0.64 / 0.64;
        g.SaveTransform();
        g.TranslateTransform((float)(3 - 9 * glideSeconds), 0);
        DrawPath(
          g,
          0,
          Color.Blend(
            background,
            accent,
            (float)(0.35 * Math.Sin(Math.PI * glideSeconds))),
          true,
          2);
        // Restoring here keeps the sliding offset off every other part, and the bounce is added
        // only afterwards so the speed lines do not bob.
        g.RestoreTransform();

        double bounceSeconds = seconds * Math.PI * 2.0 / 0.64;
        // The bounce shares the 0.64-second period and moves up to 1.5 units either way. It stays
        // on the transform for all the remaining parts.
        g.TranslateTransform(0, (float)(-1.5 * Math.Sin(bounceSeconds)));
      }

      // The back legs come first so the body and front legs cover them. The 0.32 s offset puts leg
      // 1 half a stride out of step with front leg 9.
      Leg(g, 1, 28, 32, accent, background, seconds + 0.32, moving, true);
      Leg(g, 2, 59, 32, accent, background, seconds + 0.44, moving, true);

      g.SaveTransform();
      g.TranslateTransform(21, 23);
      if (moving)
      {
        // This piece swings at half the stride rate, between −7 and +9 degrees about (21, 23) near
        // the body's left end.
        double neckSeconds = (seconds + 0.18) * Math.PI * 2.0 / 1.28;
        g.RotateTransform((float)(1 - 8 * Math.Cos(neckSeconds)));
      }
      DrawPath(g, 3, accent, true, 1.8f);
      DrawPath(g, 4, accent, false, 1);
      g.RestoreTransform();

      for (int i = 5; i <= 8; i++)
        DrawPath(g, i, accent, false, 1);
      // This dot is drawn after the filled body and head paths so it shows on top of them.
      g.FillEllipse(background, 75.8f, 27.8f, 2.4f, 2.4f);

      // The front legs are drawn last, in the full accent colour, over the body.
      Leg(g, 9, 24, 33, accent, background, seconds, moving, false);
      Leg(g, 10, 56, 33, accent, background, seconds + 0.12, moving, false);
    }
    finally
    {
      g.RestoreTransform();
    }
  }

  /// <summary>
  /// The path's top edge sits at 0, so moving the origin to (x, y) makes the rotation pivot at the
  /// top of the leg.
  /// </summary>
  private static void Leg(Graphics g, int path, float x, float y, Color accent, Color background, double time, bool moving, bool back)
  {
    g.SaveTransform();
    try
    {
      g.TranslateTransform(x, y);
      if (moving)
      {
        double angle = time * Math.PI * 2.0 / 0.64;
        // At time 0 the cosine is 1, giving −25 degrees. Half a stride later, at 0.32, it gives
        // +28 degrees.
        g.RotateTransform((float)(1.5 - 26.5 * Math.Cos(angle)));
      }
      DrawPath(g, path, back ? Color.Blend(background, accent, 0.48f) : accent);
    }
    finally
    {
      g.RestoreTransform();
    }
  }

  /// <summary>
  /// Paths for numbers outside 0–10 stay empty. Strokes use a round-capped pen.
  /// </summary>
  private static void DrawPath(Graphics g, int index, Color color, bool stroke = false, float width = 1)
  {
    using var path = new GraphicsPath();
    switch (index)
    {
      case 0:
        // Each stroke starts with its own MoveTo, so the two lines stay separate.
        path.MoveTo(9, 44); path.LineTo(2, 44); path.MoveTo(13, 50); path.LineTo(5, 50);
        break;
      case 1:
        path.MoveTo(-4, 0); path.LineTo(4, 0); path.LineTo(5, 11); path.LineTo(11, 16); path.LineTo(11, 19);
        path.LineTo(1, 19); path.LineTo(-4, 10); path.CloseFigure();
        break;
      case 2:
        path.MoveTo(-4, 0); path.LineTo(4, 0); path.LineTo(4, 12); path.LineTo(10, 16); path.LineTo(10, 19);
        path.LineTo(0, 19); path.LineTo(-4, 10); path.CloseFigure();
        break;
      case 3:
        path.MoveTo(0, 0);
        path.AddBezier(new PointF(0, 0), new PointF(-6, -2), new PointF(-12, -1), new PointF(-13, 4));
        path.AddBezier(new PointF(-13, 4), new PointF(-14, 9), new PointF(-12, 11), new PointF(-16, 15));
        break;
      case 4:
        path.MoveTo(-15, 12);
        path.AddBezier(new PointF(-15, 12), new PointF(-13, 14.666666f), new PointF(-14, 17), new PointF(-18, 19));
        path.LineTo(-20, 20);
        path.AddBezier(new PointF(-20, 20), new PointF(-20, 16.666666f), new PointF(-19, 14.333333f), new PointF(-17, 13));
        path.CloseFigure();
        break;
      case 5:
        path.MoveTo(17, 23);
        path.AddBezier(new PointF(17, 23), new PointF(21, 17.666666f), new PointF(28, 15.666667f), new PointF(38, 17));
        path.LineTo(48, 18);
        path.AddBezier(new PointF(48, 18), new PointF(51.333336f, 12.666667f), new PointF(56.666668f, 11.666667f), new PointF(64, 15));
        path.LineTo(70, 22); path.LineTo(80, 24); path.LineTo(85, 32);
        path.AddBezier(new PointF(85, 32), new PointF(87, 34), new PointF(86.666664f, 36.333332f), new PointF(84, 39));
        path.LineTo(74, 40); path.LineTo(66, 34); path.LineTo(52, 38); path.LineTo(31, 38);
        path.AddBezier(new PointF(31, 38), new PointF(22.333334f, 36.666668f), new PointF(17.666666f, 31.666666f), new PointF(17, 23));
        path.CloseFigure();
        break;
      case 6:
        path.MoveTo(70, 24);
        path.AddBezier(new PointF(70, 24), new PointF(66.666664f, 18.666666f), new PointF(66.666664f, 14), new PointF(70, 10));
        path.AddBezier(new PointF(70, 10), new PointF(69.333336f, 15.333333f), new PointF(71.333336f, 18.666666f), new PointF(76, 20));
        path.LineTo(80, 23); path.CloseFigure();
        break;
      case 7:
        path.MoveTo(76, 23);
        path.AddBezier(new PointF(76, 23), new PointF(82, 20.333334f), new PointF(85, 16.666666f), new PointF(85, 12));
        path.AddBezier(new PointF(85, 12), new PointF(87.666664f, 17.333334f), new PointF(86.666664f, 22), new PointF(82, 26));
        path.CloseFigure();
        break;
      case 8:
        path.MoveTo(69, 23); path.LineTo(65, 19); path.LineTo(62, 22); path.LineTo(69, 28); path.CloseFigure();
        break;
      case 9:
        path.MoveTo(-4, 0); path.LineTo(4, 0); path.LineTo(5, 11); path.LineTo(11, 16); path.LineTo(11, 19);
        path.LineTo(1, 19); path.LineTo(-4, 10); path.CloseFigure();
        break;
      case 10:
        path.MoveTo(-4, 0); path.LineTo(4, 0); path.LineTo(4, 12); path.LineTo(10, 16); path.LineTo(10, 19);
        path.LineTo(0, 19); path.LineTo(-4, 10); path.CloseFigure();
        break;
    }
    if (stroke)
    {
      using var pen = new Pen(color, width) { LineCap = PenLineCap.Round };
      g.DrawPath(pen, path);
    }
    else g.FillPath(color, path);
  }
}
