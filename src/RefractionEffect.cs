/*
 * Exposes a compiled pixel shader, loaded from the embedded resource GlassRefraction.ps, as a WPF
 * effect. Each dependency property feeds one shader input. The shader object is built once and
 * shared by every instance.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GatherLinkWindows {
 internal sealed class RefractionEffect:ShaderEffect {
  /// <summary>
  /// Static initialisation runs Load once, before any instance exists.
  /// </summary>
  static readonly PixelShader Shader=Load();
  static PixelShader Load(){
   var shader=new PixelShader();
   using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("GlassRefraction.ps")) shader.SetStreamSource(s);
   return shader;
  }
  /// <summary>
  /// Sampler register 0 receives the rendered content of the element the effect is applied to.
  /// </summary>
  public static readonly DependencyProperty InputProperty=RegisterPixelShaderSamplerProperty("Input",typeof(RefractionEffect),0);
  /// <summary>
  /// The callback index is the constant register: PanelSize c0, Strength c1, Corner c2, Pointer c3,
  /// Pressure c4. Each change copies the new value into its register.
  /// </summary>
  public static readonly DependencyProperty PanelSizeProperty=DependencyProperty.Register("PanelSize",typeof(Point),typeof(RefractionEffect),new UIPropertyMetadata(new Point(400,250),PixelShaderConstantCallback(0)));
  public static readonly DependencyProperty StrengthProperty=DependencyProperty.Register("Strength",typeof(double),typeof(RefractionEffect),new UIPropertyMetadata(0.60,PixelShaderConstantCallback(1)));
  public static readonly DependencyProperty CornerProperty=DependencyProperty.Register("Corner",typeof(double),typeof(RefractionEffect),new UIPropertyMetadata(24.0,PixelShaderConstantCallback(2)));
  public static readonly DependencyProperty PointerProperty=DependencyProperty.Register("Pointer",typeof(Point),typeof(RefractionEffect),new UIPropertyMetadata(new Point(0.2,0.1),PixelShaderConstantCallback(3)));
  public static readonly DependencyProperty PressureProperty=DependencyProperty.Register("Pressure",typeof(double),typeof(RefractionEffect),new UIPropertyMetadata(0.0,PixelShaderConstantCallback(4)));
  public Brush Input{get{return (Brush)GetValue(InputProperty);}set{SetValue(InputProperty,value);}}
  public Point PanelSize{get{return (Point)GetValue(PanelSizeProperty);}set{SetValue(PanelSizeProperty,value);}}
  public double Strength{get{return (double)GetValue(StrengthProperty);}set{SetValue(StrengthProperty,value);}}
  public double Corner{get{return (double)GetValue(CornerProperty);}set{SetValue(CornerProperty,value);}}
  public Point Pointer{get{return (Point)GetValue(PointerProperty);}set{SetValue(PointerProperty,value);}}
  public double Pressure{get{return (double)GetValue(PressureProperty);}set{SetValue(PressureProperty,value);}}
  /// <summary>
  /// The metadata defaults (400×250, 0.6, 24, (0.2, 0.1) and 0) never trigger the callbacks by
  /// themselves. UpdateShaderValue pushes each one, so the registers do not stay zero until a
  /// property is first set.
  /// </summary>
  public RefractionEffect(){ PixelShader=Shader; UpdateShaderValue(InputProperty); UpdateShaderValue(PanelSizeProperty); UpdateShaderValue(StrengthProperty); UpdateShaderValue(CornerProperty); UpdateShaderValue(PointerProperty); UpdateShaderValue(PressureProperty); }
 }
}
