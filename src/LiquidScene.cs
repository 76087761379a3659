/*
 * Draws a decorative backdrop: a clipped Grid that ignores mouse input and holds three soft
 * coloured glows, which drift slowly when animation is on.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls;

namespace GatherLinkWindows {
 internal sealed class LiquidScene:Grid {
  readonly bool motion;
  /// <summary>
  /// motion must be assigned before the AddGlow calls, because each call reads it to decide whether
  /// to animate.
  /// </summary>
  public LiquidScene(Brush background,Color accent,bool animate){ motion=animate; Background=background; ClipToBounds=true; IsHitTestVisible=false;
   AddGlow(accent,.18,.22,560,.42); AddGlow(Color.FromRgb(0x8A,0x5C,0xF6),.82,.3,480,.3); AddGlow(Color.FromRgb(0x1F,0xC8,0xB4),.62,.86,520,.24); }
  void AddGlow(Color c,double x,double y,double diameter,double alpha){
   var brush=new RadialGradientBrush(); brush.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(alpha*255),c.R,c.G,c.B),0)); brush.GradientStops.Add(new GradientStop(Colors.Transparent,1));
   var orb=new Ellipse{ Width=diameter,Height=diameter,Fill=brush,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,VerticalAlignment=System.Windows.VerticalAlignment.Top }; Children.Add(orb);
   var move=new TranslateTransform(); orb.RenderTransform=move;
   // The position is recomputed on every resize because x and y are fractions of the grid size. At
   // width 1000, x .18 and diameter 560, the left margin is 180 − 280 = −100.
   SizeChanged+=delegate{ orb.Margin=new Thickness(ActualWidth*x-diameter/2,ActualHeight*y-diameter/2,0,0); };
   if(motion){
    // Durations depend on position, so the orbs drift out of step; for example, x .18 gives 15.26
    // s.
    move.BeginAnimation(TranslateTransform.XProperty,new DoubleAnimation(-22,22,TimeSpan.FromSeconds(14+x*7)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut}});
    move.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(12,-12,TimeSpan.FromSeconds(18+y*7)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut}});
   }
  }
 }
}
