/*
 * Holds a shared colour palette and the custom-painted WinForms controls for the setup window.
 * CoastScene draws a fixed illustration in 960 by 236 design units, stretched to the control's
 * size. ArcadeButton and PackagePanel paint from state flags. The button sets its flags from mouse
 * events and then calls Invalidate. ImportProgress draws either a filled bar or a moving sweep,
 * driven by a timer that runs only while it is both indeterminate and visible.
 */
using System; using System.Drawing; using System.Drawing.Drawing2D; using System.Windows.Forms; namespace Outrun.Setup {
internal static class CoastPalette { internal static readonly Color Ink=Color.FromArgb(12,48,63),Muted=Color.FromArgb(83,111,120),Paper=Color.FromArgb(246,247,237),Teal=Color.FromArgb(0,126,139),Red=Color.FromArgb(220,61,43),Gold=Color.FromArgb(255,190,51); }
/// <summary>
/// Double buffering stops flicker, and ResizeRedraw repaints the whole scene on every resize,
/// because OnPaint scales to the current size.
/// </summary>
internal sealed class CoastScene:Control{internal CoastScene(){DoubleBuffered=true;ResizeRedraw=true;AccessibleRole=AccessibleRole.Graphic;AccessibleName="OutRun Online Arcade coastal highway illustration";}
static void Poly(Graphics g,Color c,params PointF[] points){using(SolidBrush b=new SolidBrush(c))g.FillPolygon(b,points);} static void Rect(Graphics g,Color c,float x,float y,float w,float h){using(SolidBrush b=new SolidBrush(c))g.FillRectangle(b,x,y,w,h);}
/// <summary>
/// Save and Restore keep the palm's translate and scale out of the drawing that follows in OnPaint.
/// After the trunk, seven fronds fan out from the crown point (11,-91) at angles from -170 to -8
/// degrees in 27-degree steps. Their tips lie on an ellipse with radii 53 and 27, and the two
/// greens alternate by index.
/// </summary>
static void Palm(Graphics g,float x,float y,float scale){GraphicsState st=g.Save();g.TranslateTransform(x,y);g.ScaleTransform(scale,scale);using(Pen t=new Pen(Color.FromArgb(24,92,87),5))g.DrawBezier(t,0,0,2,-30,16,-64,11,-91);for(int i=0;i<7;i++){double a=(-170+i*27)*Math.PI/180;float fx=(float)Math.Cos(a)*53,fy=(float)Math.Sin(a)*27;using(GraphicsPath p=new GraphicsPath()){p.AddBezier(11,-91,11+fx*.35f,-104+fy,11+fx,-102+fy,11+fx,-78+fy);p.AddBezier(11+fx,-78+fy,11+fx*.6f,-100+fy,17,-92,11,-91);using(SolidBrush b=new SolidBrush(i%2==0?Color.FromArgb(15,107,91):Color.FromArgb(20,132,102)))g.FillPath(b,p);}}g.Restore(st);}
/// <summary>
/// Scaling maps design units onto the control, so a 480 by 118 control halves every coordinate. A
/// different aspect ratio stretches the scene unevenly.
/// </summary>
protected override void OnPaint(PaintEventArgs e){Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.ScaleTransform(Width/960f,Height/236f);g.Clear(Color.FromArgb(66,194,218));
using(SolidBrush b=new SolidBrush(Color.FromArgb(255,223,117)))g.FillEllipse(b,765,20,105,105);
using(SolidBrush b=new SolidBrush(Color.FromArgb(231,249,241))){g.FillEllipse(b,477,55,64,18);g.FillEllipse(b,490,41,39,29);g.FillEllipse(b,520,60,53,13);g.FillEllipse(b,619,34,54,12);}
// hills/sea horizon and highway
Poly(g,Color.FromArgb(55,161,180),new PointF(490,136),new PointF(567,107),new PointF(622,131),new PointF(685,99),new PointF(736,135),new PointF(960,119),new PointF(960,179),new PointF(490,179));
// The sea fills from the horizon at y 143 to the bottom edge, with a 4-unit pale strip along the
// horizon.
Rect(g,Color.FromArgb(14,156,183),0,143,960,93);Rect(g,Color.FromArgb(115,222,224),0,143,960,4);
using(Pen wave=new Pen(Color.FromArgb(91,204,211),1.5f)){g.DrawLine(wave,42,183,286,183);g.DrawLine(wave,254,216,489,216);g.DrawLine(wave,478,164,577,164);}
using(GraphicsPath beach=new GraphicsPath()){beach.AddBezier(752,141,607,174,793,162,591,236);beach.AddLine(591,236,960,236);beach.AddLine(960,236,960,144);beach.CloseFigure();using(SolidBrush b=new SolidBrush(Color.FromArgb(245,224,176)))g.FillPath(b,beach);}
// Two curves from the horizon meet the bottom edge between x 659 and 869 to close the road. It is
// filled first, then outlined.
using(GraphicsPath road=new GraphicsPath()){road.AddBezier(766,142,672,171,795,173,659,236);road.AddLine(659,236,869,236);road.AddBezier(869,236,727,180,772,166,778,142);road.CloseFigure();using(SolidBrush b=new SolidBrush(Color.FromArgb(55,82,88)))g.FillPath(b,road);using(Pen d=new Pen(Color.FromArgb(255,249,220),3))g.DrawPath(d,road);}
// The centre line alternates 5 units of dash with 6 of gap.
using(Pen dash=new Pen(Color.FromArgb(255,241,186),2){DashPattern=new float[]{5,6}})g.DrawBezier(dash,772,144,703,176,790,175,756,236);
Palm(g,902,214,1.42f);Palm(g,828,160,.55f);Palm(g,706,161,.36f);
// The car is drawn in local coordinates around (756,204) and tilted 6 degrees. The wheels come
// first so the body covers their tops. Restore drops the tilt before the text is drawn.
GraphicsState car=g.Save();g.TranslateTransform(756,204);g.RotateTransform(-6);Rect(g,Color.FromArgb(21,42,48),-26,-1,9,18);Rect(g,Color.FromArgb(21,42,48),19,-1,9,18);
Poly(g,CoastPalette.Red,new PointF(-27,13),new PointF(-24,-9),new PointF(-15,-20),new PointF(16,-20),new PointF(26,-8),new PointF(28,13));
Poly(g,Color.FromArgb(158,219,219),new PointF(-16,-8),new PointF(-10,-16),new PointF(11,-16),new PointF(18,-8));Rect(g,Color.FromArgb(13,48,58),-22,0,45,4);Rect(g,Color.FromArgb(255,222,132),-22,7,10,3);Rect(g,Color.FromArgb(255,222,132),14,7,10,3);g.Restore(car);
// The outline is stroked before the fill, so only the outer half of the
// 5-unit pen stays visible.
using(GraphicsPath outrun=new GraphicsPath())using(FontFamily family=new FontFamily("Arial")){outrun.AddString("OutRun",family,(int)(FontStyle.Bold|FontStyle.Italic),82,new PointF(30,23),StringFormat.GenericDefault);using(Pen stroke=new Pen(Color.FromArgb(242,255,247),5){LineJoin=LineJoin.Round})g.DrawPath(stroke,outrun);using(SolidBrush b=new SolidBrush(CoastPalette.Ink))g.FillPath(b,outrun);}
using(Font f=new Font("Segoe UI",15,FontStyle.Bold,GraphicsUnit.Pixel))using(SolidBrush b=new SolidBrush(CoastPalette.Ink))g.DrawString("O N L I N E   A R C A D E",f,b,38,116);
// Red, gold and pale bars underline the subtitle, and three 320-unit bands run along the bottom
// edge.
Rect(g,CoastPalette.Red,38,154,38,5);Rect(g,CoastPalette.Gold,76,154,38,5);Rect(g,Color.FromArgb(249,249,229),114,154,212,5);Rect(g,CoastPalette.Red,0,232,320,4);Rect(g,CoastPalette.Gold,320,232,320,4);Rect(g,CoastPalette.Paper,640,232,320,4);
}}
/// <summary>
/// Primary switches the colour family from teal to red. Hover and pressed only change the shade.
/// </summary>
internal sealed class ArcadeButton:Button{internal bool Primary;bool hover,pressed;
internal ArcadeButton(){FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;DoubleBuffered=true;Cursor=Cursors.Hand;UseVisualStyleBackColor=false;}
/// <summary>
/// Leaving also clears pressed, so a press dragged off the button does not stay dark.
/// </summary>
protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}protected override void OnMouseLeave(EventArgs e){hover=pressed=false;Invalidate();base.OnMouseLeave(e);}protected override void OnMouseDown(MouseEventArgs e){pressed=true;Invalidate();base.OnMouseDown(e);}protected override void OnMouseUp(MouseEventArgs e){pressed=false;Invalidate();base.OnMouseUp(e);}protected override void OnEnabledChanged(EventArgs e){Cursor=Enabled?Cursors.Hand:Cursors.Default;Invalidate();base.OnEnabledChanged(e);}
/// <summary>
/// Disabled grey takes precedence, then pressed over hover over the base colour. The slant is 23
/// percent of the height, so a 40-pixel button is cut 9.2 pixels. A dotted outline appears only
/// when focused and focus cues are shown.
/// </summary>
protected override void OnPaint(PaintEventArgs e){Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(BackColor);Color fill=!Enabled?Color.FromArgb(206,218,216):Primary?(pressed?Color.FromArgb(190,49,35):hover?Color.FromArgb(239,79,54):CoastPalette.Red):(pressed?Color.FromArgb(0,93,108):hover?Color.FromArgb(0,147,160):CoastPalette.Teal);float cut=Height*.23f;using(GraphicsPath p=new GraphicsPath()){p.AddPolygon(new[]{new PointF(cut,0),new PointF(Width-1,0),new PointF(Width-1-cut,Height-1),new PointF(0,Height-1)});using(SolidBrush b=new SolidBrush(fill))g.FillPath(b,p);if(Focused&&ShowFocusCues)using(Pen pen=new Pen(Enabled?Color.White:CoastPalette.Muted,2){DashStyle=DashStyle.Dot})g.DrawPath(pen,p);}TextRenderer.DrawText(g,Text,Font,ClientRectangle,Enabled?Color.White:Color.FromArgb(101,125,128),TextFormatFlags.HorizontalCenter|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);}}
internal sealed class PackagePanel:Panel{internal bool DragActive,HasValidPackage;internal Color Accent=Color.FromArgb(182,204,202);internal PackagePanel(){DoubleBuffered=true;BackColor=Color.White;}
/// <summary>
/// While dragging, the border is a 3-pixel solid teal line. Otherwise it is a 1-pixel Accent line,
/// solid once a valid package is set and dashed before that. The 1-pixel inset keeps the pen inside
/// the panel.
/// </summary>
protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);using(Pen p=new Pen(DragActive?CoastPalette.Teal:Accent,DragActive?3:1){DashStyle=DragActive||HasValidPackage?DashStyle.Solid:DashStyle.Dash})e.Graphics.DrawRectangle(p,1,1,Width-3,Height-3);}}
/// <summary>
/// Value clamps to 0 through 100, so 150 becomes 100 and -5 becomes 0.
/// </summary>
internal sealed class ImportProgress:Control{int value,phase;bool indeterminate;readonly Timer timer=new Timer{Interval=40};internal int Value{get{return value;}set{this.value=Math.Max(0,Math.Min(100,value));Invalidate();}}internal bool Indeterminate{get{return indeterminate;}set{indeterminate=value;timer.Enabled=value&&Visible;Invalidate();}}
/// <summary>
/// Each 40 ms tick advances the phase by 2, modulo 140, so one sweep takes 70 ticks, about 2.8 s.
/// The 40-percent bar starts at -40 percent of the width, fully off the left edge, and ends at 100
/// percent, off the right. Integer division truncates the fill, for example 7 pixels for a 50-pixel
/// width at 15.
/// </summary>
internal ImportProgress(){DoubleBuffered=true;timer.Tick+=delegate{phase=(phase+2)%140;Invalidate();};}protected override void OnVisibleChanged(EventArgs e){timer.Enabled=indeterminate&&Visible;base.OnVisibleChanged(e);}protected override void Dispose(bool disposing){if(disposing)timer.Dispose();base.Dispose(disposing);}protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(Color.FromArgb(47,81,91));using(SolidBrush b=new SolidBrush(CoastPalette.Gold)){if(indeterminate)e.Graphics.FillRectangle(b,Width*(phase-40)/100,0,Width*40/100,Height);else e.Graphics.FillRectangle(b,0,0,Width*value/100,Height);}}}
}
