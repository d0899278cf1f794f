/*
 * Runs a fixed-size setup window that takes a package file and a target folder and hands both to
 * InstallEngine.Install on a BackgroundWorker thread. Progress callbacks from that thread come
 * back to the UI thread as ProgressChanged events, which drive the RouteProgress bar and the
 * status labels. The busy and complete fields carry the window through three states: ready,
 * installing (controls disabled, closing blocked) and finished (the Install button opens the
 * install folder). CoastalArt paints the left-hand illustration on a 360×640 design canvas scaled
 * to whatever size the control has.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
namespace Outrun.Setup{static class Program{[STAThread]static void Main(string[] args){string preview=args.Length>1&&args[0]=="--preview"?args[1]:null;Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);SetupForm f=new SetupForm();if(preview!=null)f.Preview(preview);Application.Run(f);}}
/// <summary>
/// Main passes the argument after "--preview" to Preview before Application.Run, so the window
/// opens already showing that state.
/// </summary>
sealed class SetupForm:Form{
 /// <summary>
 /// Red is used both for the primary button and for error text in the status label.
 /// </summary>
 static readonly Color Ink=Color.FromArgb(18,51,66),Muted=Color.FromArgb(80,104,113),Red=Color.FromArgb(217,63,51);
 readonly TextBox package=new TextBox(),destination=new TextBox();
 readonly Button install=new Button(),browsePackage=new Button(),browseDestination=new Button();
 readonly RouteProgress progress=new RouteProgress();readonly Label status=new Label(),percent=new Label();
 readonly CoastalArt art=new CoastalArt();readonly Panel content=new Panel();
 /// <summary>
 /// busy blocks closing while a worker runs; once complete is true, BeginInstall opens
 /// installedPath instead of installing again.
 /// </summary>
 bool busy,complete;string installedPath;
 /// <summary>
 /// AutoScaleMode.Dpi with a 96 base lets WinForms scale these pixel layouts on higher-DPI
 /// displays, and SuspendLayout defers layout until the ResumeLayout at the end of the constructor.
 /// </summary>
 internal SetupForm(){SuspendLayout();Text="OutRun Online Arcade | PC Setup";AutoScaleDimensions=new SizeF(96,96);AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new Size(840,480);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
 Font=new Font("Segoe UI",10F);BackColor=Color.FromArgb(250,248,240);ForeColor=Ink;
 art.Location=Point.Empty;art.Size=new Size(300,480);Controls.Add(art);
 content.Location=new Point(300,0);content.Size=new Size(540,480);content.BackColor=BackColor;Controls.Add(content);
 // AddLabel coordinates are relative to the content panel, which starts 300 pixels right of the
 // art.
 AddLabel("PC setup",30,29,470,44,24,FontStyle.Bold,Ink);AddLabel("Import your Xbox 360 game package.",32,82,470,25,10,FontStyle.Regular,Muted);
 AddLabel("Game package",32,127,470,23,10,FontStyle.Bold,Ink);AddField(package,browsePackage,157);
 AddLabel("Install folder",32,224,470,23,10,FontStyle.Bold,Ink);AddField(destination,browseDestination,254);
 AddLabel("Installs in a Game folder here. Saves stay with the game.",32,301,480,24,9,FontStyle.Regular,Muted);
 // The default destination is the setup executable's folder, with the trailing separator trimmed
 // so the box shows a plain folder path.
 destination.Text=AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
 package.AccessibleName="Xbox 360 game package";destination.AccessibleName="Installation folder";
 browsePackage.Click+=delegate{using(OpenFileDialog d=new OpenFileDialog{Title="Choose your OutRun Online Arcade Xbox 360 package",Filter="Xbox 360 package|*.*",RestoreDirectory=true})if(d.ShowDialog(this)==DialogResult.OK)package.Text=d.FileName;};
 browseDestination.Click+=delegate{using(FolderBrowserDialog d=new FolderBrowserDialog{Description="Choose the install folder. This can be the folder containing setup.",SelectedPath=destination.Text})if(d.ShowDialog(this)==DialogResult.OK)destination.Text=d.SelectedPath;};
 progress.Location=new Point(32,343);progress.Size=new Size(476,6);content.Controls.Add(progress);
 status.Location=new Point(32,360);status.Size=new Size(348,22);status.ForeColor=Muted;status.Font=new Font("Segoe UI",9);status.Text="Ready to install.";content.Controls.Add(status);
 percent.Location=new Point(383,360);percent.Size=new Size(125,22);percent.TextAlign=ContentAlignment.TopRight;percent.Font=new Font("Segoe UI",9,FontStyle.Bold);content.Controls.Add(percent);
 install.Text="Install";install.Location=new Point(312,402);install.Size=new Size(196,44);StyleButton(install,true);content.Controls.Add(install);
 AddLabel("Version 0.9.0",32,404,235,42,9,FontStyle.Regular,Muted);
 // Cancelling FormClosing while busy keeps the window open until the worker's completion handler
 // calls SetBusy(false).
 install.Click+=BeginInstall;FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy)e.Cancel=true;};
 // Setting AcceptButton makes Enter trigger BeginInstall.
 AcceptButton=install;ResumeLayout(false);PerformLayout();}
 void AddLabel(string text,int x,int y,int w,int h,float size,FontStyle style,Color color){content.Controls.Add(new Label{Text=text,Location=new Point(x,y),Size=new Size(w,h),Font=new Font("Segoe UI",size,style),ForeColor=color});}
 static void StyleButton(Button b,bool primary){b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderSize=primary?0:1;b.FlatAppearance.BorderColor=Color.FromArgb(192,205,202);b.BackColor=primary?Red:Color.FromArgb(237,239,230);b.ForeColor=primary?Color.White:Ink;b.Font=new Font("Segoe UI",10,FontStyle.Bold);b.Cursor=Cursors.Hand;}
 /// <summary>
 /// The outer panel is 2 pixels larger than the white inner panel, which sits at (1,1), so a
 /// 1-pixel grey border shows around the borderless text box.
 /// </summary>
 void AddField(TextBox box,Button browse,int y){Panel outer=new Panel{Location=new Point(32,y),Size=new Size(356,38),BackColor=Color.FromArgb(202,214,209)};Panel inner=new Panel{Location=new Point(1,1),Size=new Size(354,36),BackColor=Color.White};outer.Controls.Add(inner);box.BorderStyle=BorderStyle.None;box.Location=new Point(11,8);box.Size=new Size(332,24);box.ForeColor=Ink;box.Font=new Font("Segoe UI",10);inner.Controls.Add(box);content.Controls.Add(outer);browse.Text="Browse…";browse.Location=new Point(398,y);browse.Size=new Size(110,38);StyleButton(browse,false);content.Controls.Add(browse);}
 /// <summary>
 /// A single assignment chain sets every input's Enabled to the opposite of value.
 /// </summary>
 void SetBusy(bool value){busy=value;package.Enabled=destination.Enabled=browsePackage.Enabled=browseDestination.Enabled=install.Enabled=!value;install.Text=value?"Installing…":"Install";}
 /// <summary>
 /// Checks run in order: a completed install only opens Explorer; otherwise the package must be an
 /// existing file and the destination non-blank, and each failure shows red text and focuses the
 /// field. The BackgroundWorker is created on the UI thread, so ReportProgress calls made from the
 /// install thread raise ProgressChanged on the UI thread, where the controls can be updated. On
 /// error, the exception message is shown and the window returns to ready. On success, the full
 /// target path is stored for the Explorer launch.
 /// </summary>
 void BeginInstall(object sender,EventArgs e){if(complete){Process.Start(new ProcessStartInfo("explorer.exe","\""+installedPath+"\""){UseShellExecute=true});return;}string input=package.Text.Trim(),target=destination.Text.Trim();if(!File.Exists(input)){status.ForeColor=Red;status.Text="Choose your original game package first.";package.Focus();return;}if(string.IsNullOrWhiteSpace(target)){status.ForeColor=Red;status.Text="Choose a destination folder first.";destination.Focus();return;}SetBusy(true);status.ForeColor=Muted;status.Text="Preparing installation…";percent.Text="0%";progress.Value=0;BackgroundWorker worker=new BackgroundWorker{WorkerReportsProgress=true};worker.DoWork+=delegate{InstallEngine.Install(input,target,delegate(int done,string message){worker.ReportProgress(done,message);});};worker.ProgressChanged+=delegate(object s,ProgressChangedEventArgs args){progress.Value=args.ProgressPercentage;status.Text=Convert.ToString(args.UserState);percent.Text=args.ProgressPercentage+"%";};worker.RunWorkerCompleted+=delegate(object s,RunWorkerCompletedEventArgs args){SetBusy(false);if(args.Error!=null){status.ForeColor=Red;status.Text="Installation failed. Your files are safe.";percent.Text="NOT INSTALLED";MessageBox.Show(this,args.Error.Message,"Couldn't finish setup",MessageBoxButtons.OK,MessageBoxIcon.Error);}else{complete=true;installedPath=Path.GetFullPath(target);status.Text="Installation complete.";percent.Text="COMPLETE";progress.Value=100;install.Text="Open game folder";package.Enabled=destination.Enabled=browsePackage.Enabled=browseDestination.Enabled=false;}worker.Dispose();};worker.RunWorkerAsync();}
 /// <summary>
 /// Preview only sets up display state. For "progress" it calls SetBusy(true) and then clears busy,
 /// so the controls look disabled but the window can still be closed.
 /// </summary>
 internal void Preview(string state){package.Text=@"D:\Xbox 360\OutRun Online Arcade\58410968";destination.Text=@"D:\Games\OutRun Online Arcade PC";if(state=="progress"){SetBusy(true);busy=false;progress.Value=67;percent.Text="67%";status.Text="Importing game files";}if(state=="complete"){progress.Value=100;percent.Text="COMPLETE";status.Text="Installation complete.";install.Text="Open game folder";}if(state=="error"){progress.Value=95;percent.Text="NOT INSTALLED";status.ForeColor=Red;status.Text="Installation failed. Your files are safe.";}}
}
sealed class RouteProgress:Control{
 /// <summary>
 /// The setter clamps to 0–100 and repaints, so values from the callback outside that range draw as
 /// an empty or full bar.
 /// </summary>
 int value;internal int Value{get{return value;}set{this.value=Math.Max(0,Math.Min(100,value));Invalidate();}}
 internal RouteProgress(){DoubleBuffered=true;}
 /// <summary>
 /// The filled width uses integer arithmetic, for example 476 × 67 / 100 = 318 pixels.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(Color.FromArgb(219,227,217));using(SolidBrush route=new SolidBrush(Color.FromArgb(0,133,146)))e.Graphics.FillRectangle(route,0,0,Width*value/100,Height);}
}
/// <summary>
/// Each shape is drawn in a fixed 360×640 coordinate space.
/// </summary>
sealed class CoastalArt:Control{
 internal CoastalArt(){DoubleBuffered=true;ResizeRedraw=true;}
 static Color C(int r,int g,int b){return Color.FromArgb(r,g,b);}
 /// <summary>
 /// Polygon fills the points with a temporary brush that is disposed immediately.
 /// </summary>
 static void Polygon(Graphics g,Color c,params PointF[]p){using(SolidBrush b=new SolidBrush(c))g.FillPolygon(b,p);}
 /// <summary>
 /// The point size is converted to pixels, for example 12 × 96 / 72 = 16 canvas units, so the text
 /// scales with the canvas transform instead of the screen DPI.
 /// </summary>
 static void PaintText(Graphics g,string text,float size,FontStyle style,Color c,float x,float y)
 {using(Font f=new Font("Segoe UI",size*96f/72f,style,GraphicsUnit.Pixel))using(SolidBrush b=new SolidBrush(c))g.DrawString(text,f,b,x,y);}
 /// <summary>
 /// The scale is not uniform: at the form's 300×480 size it is about 0.833 horizontally and 0.75
 /// vertically. Shapes are painted back to front, so later ones cover earlier ones.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.ScaleTransform(Width/360f,Height/640f);
 // An angle of 90 degrees runs the gradient from top (sky) to bottom (wave).
 Color sky=C(75,203,218),wave=C(199,240,224);using(LinearGradientBrush bg=new LinearGradientBrush(new Rectangle(0,0,360,640),sky,wave,90f))g.FillRectangle(bg,0,0,360,640);
 using(SolidBrush sun=new SolidBrush(C(255,251,219)))g.FillEllipse(sun,224,197,105,105);
 // The outline is drawn before the fill, so the fill covers the pen's
 // inner half and leaves only an outer halo.
 using(GraphicsPath wordmark=new GraphicsPath()){using(FontFamily family=new FontFamily("Arial"))wordmark.AddString("OutRun",family,(int)(FontStyle.Bold|FontStyle.Italic),69,new PointF(15,61),StringFormat.GenericDefault);using(Pen outline=new Pen(Color.FromArgb(225,255,255,255),5)){outline.LineJoin=LineJoin.Round;g.DrawPath(outline,wordmark);}using(SolidBrush fill=new SolidBrush(C(7,65,97)))g.FillPath(fill,wordmark);}
 // The spaced capitals are a literal string, not letter spacing applied by the font.
 PaintText(g,"O N L I N E   A R C A D E",12,FontStyle.Bold,C(10,77,97),28,141);
 using(Pen rule=new Pen(C(6,128,146),2))g.DrawLine(rule,29,175,328,175);
 // The hills extend down to 399, and the sea drawn next covers their lower part, leaving only the
 // jagged skyline.
 Polygon(g,C(64,166,175),new PointF(0,306),new PointF(57,245),new PointF(110,293),new PointF(177,266),new PointF(234,305),new PointF(360,288),new PointF(360,399),new PointF(0,399));
 using(LinearGradientBrush sea=new LinearGradientBrush(new Rectangle(0,311,360,329),C(8,165,184),C(1,101,139),90))g.FillRectangle(sea,0,311,360,329);
 using(Pen wake=new Pen(Color.FromArgb(85,240,255,237),1.5f)){g.DrawLine(wake,15,345,85,345);g.DrawLine(wake,27,374,129,374);g.DrawLine(wake,13,415,118,415);g.DrawLine(wake,50,448,157,448);g.DrawLine(wake,10,480,96,480);}
 // The sand starts at x = -38, off the left edge, so the curve reaches the bottom-left corner
 // without leaving a gap.
 using(GraphicsPath sand=new GraphicsPath()){sand.AddBezier(352,296,192,352,351,375,205,434);sand.AddBezier(205,434,49,510,4,540,-38,640);sand.AddLine(-38,640,360,640);sand.AddLine(360,640,360,296);sand.CloseFigure();using(SolidBrush brush=new SolidBrush(C(239,221,177)))g.FillPath(brush,sand);}
 // The road outline runs down the left edge with two curves, across the bottom, then back up the
 // right edge, and is closed into one filled shape. The pale edge pen is drawn after the fill so
 // it stays visible.
 using(GraphicsPath road=new GraphicsPath()){road.AddBezier(349,298,211,354,372,390,237,449);road.AddBezier(237,449,112,508,122,575,73,640);road.AddLine(73,640,312,640);road.AddBezier(312,640,261,557,197,530,273,458);road.AddBezier(273,458,393,387,237,348,358,298);road.CloseFigure();using(SolidBrush asphalt=new SolidBrush(C(63,82,86)))g.FillPath(asphalt,road);using(Pen edge=new Pen(C(251,250,228),3))g.DrawPath(edge,road);}
 // DashPattern values are multiples of the pen width, so with width 3 each dash is 15 units long
 // and each gap 18.
 using(GraphicsPath dash=new GraphicsPath()){dash.AddBezier(353,299,222,352,383,389,255,454);dash.AddBezier(255,454,154,523,192,571,190,640);using(Pen line=new Pen(C(250,239,183),3)){line.DashPattern=new float[]{5,6};g.DrawPath(line,dash);}}
 // The palms are placed after the road so they overlap it, and the car is drawn last so it sits on
 // top.
 Palm(g,42,501,.96f);Palm(g,304,346,.50f);DrawCar(g,203,489);
 }
 /// <summary>
 /// Save and Restore bracket the translate and scale so later drawing uses the canvas transform
 /// again. The trunk curve ends at (21,-137), where every frond starts.
 /// </summary>
 static void Palm(Graphics g,float x,float y,float scale){GraphicsState state=g.Save();g.TranslateTransform(x,y);g.ScaleTransform(scale,scale);using(Pen trunk=new Pen(C(78,97,71),10))g.DrawBezier(trunk,0,0,10,-38,-2,-90,21,-137);
 // The seven fronds fan from -170° to -2° in 28° steps along an ellipse with radii 75 and 36. For
 // example, i = 3 gives -86°, so the tip offset is about (5, -36). Even and odd fronds alternate
 // between two greens.
 for(int i=0;i<7;i++){double degrees=-170+i*28;double radians=degrees*Math.PI/180;float tx=(float)Math.Cos(radians)*75,ty=(float)Math.Sin(radians)*36;using(GraphicsPath path=new GraphicsPath()){path.AddBezier(21,-137,21+tx*.4f,-165+ty,21+tx,-145+ty,21+tx,-121+ty);path.AddBezier(21+tx,-121+ty,21+tx*.7f,-146+ty,29,-141,21,-137);using(SolidBrush leaf=new SolidBrush(i%2==0?C(15,101,93):C(14,123,98)))g.FillPath(leaf,path);}}g.Restore(state);}
 /// <summary>
 /// The car is drawn around its own origin and tilted 13 degrees counterclockwise, with the shadow
 /// and tires painted first so the body covers them.
 /// </summary>
 static void DrawCar(Graphics g,float x,float y)
 {GraphicsState state=g.Save();g.TranslateTransform(x,y);g.RotateTransform(-13);using(SolidBrush shadow=new SolidBrush(Color.FromArgb(80,0,0,0)))g.FillEllipse(shadow,-54,11,109,26);using(SolidBrush tire=new SolidBrush(C(26,37,43))){g.FillRectangle(tire,-48,-4,15,24);g.FillRectangle(tire,35,-4,15,24);}
 // The stripe and dark bars are painted over the body polygon.
 Polygon(g,C(198,46,42),new PointF(-48,11),new PointF(-44,-19),new PointF(-26,-39),new PointF(27,-39),new PointF(43,-19),new PointF(48,11));Polygon(g,C(137,208,214),new PointF(-31,-18),new PointF(-22,-33),new PointF(23,-33),new PointF(33,-18));using(SolidBrush stripe=new SolidBrush(C(243,72,47)))g.FillRectangle(stripe,-44,-12,88,23);using(SolidBrush windscreen=new SolidBrush(C(35,49,53))){g.FillRectangle(windscreen,-36,-6,72,5);g.FillRectangle(windscreen,-17,7,34,8);}
 // Restore undoes the car's translation and rotation before OnPaint continues.
 using(SolidBrush lamp=new SolidBrush(C(255,204,132))){g.FillRectangle(lamp,-36,2,19,5);g.FillRectangle(lamp,18,2,19,5);}g.Restore(state);
 }
}
}
