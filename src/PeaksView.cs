/*
 * Draws peak bars over a dark fill, shading the Start–End span and marking Progress, all as
 * fractions of the width.
 */
using System;
using System.Windows;
using System.Windows.Media;

internal sealed class PeaksView : FrameworkElement {
  public double[] Peaks; public double Start; public double End = 1; public double Progress;
  protected override void OnRender(DrawingContext g) {
    double w = ActualWidth, h = ActualHeight; if (w <= 0 || h <= 0) return;
    g.DrawRectangle(new SolidColorBrush(Color.FromRgb(27,32,46)), null, new Rect(0,0,w,h));
    // Skipped for the full 0–1 span; Math.Max stops a negative width if End precedes Start.
    if (Start > 0 || End < 1) g.DrawRectangle(new SolidColorBrush(Color.FromRgb(34,76,84)), null, new Rect(w*Start, 0, Math.Max(0,w*(End-Start)), h));
    if (Peaks!=null) { var pen=new Pen(Brushes.Turquoise,1.5); var dark=new Pen(Brushes.LightSlateGray,1.5);
      // Bars centre in equal slots (100 peaks over 200 pixels puts bar 0 at x=1), with half-height
      // at least 0.5.
      for(int i=0;i<Peaks.Length;i++){ double x=(i+0.5)*w/Peaks.Length; double y=Math.Max(0.5,Peaks[i]*(h-10)/2); g.DrawLine(x/w<Progress?pen:dark,new Point(x,h/2-y),new Point(x,h/2+y)); } }
    g.DrawLine(new Pen(Brushes.White,1.5),new Point(w*Progress,0),new Point(w*Progress,h));
  }
}
