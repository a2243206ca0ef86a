/*
 * Keeps a small local log of connection events and turns it into a readable report, formats the
 * time left on a subscription, checks a server reply for a blocked device, and paints the desktop
 * window's custom controls. DiagnosticJournal stores only known event ids with Unix-second
 * timestamps, encrypted for the current Windows user. Event loads, appends to and rewrites the
 * whole file under one lock, and Probe and Backup call it only when their state changes. Each
 * static Tests method feeds fixed inputs to a check callback. The controls share no state: each
 * repaints from its own flags and uses DesktopArt for rounded shapes and navigation icons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Linq.Expressions;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace BravaRo {
static class DiagnosticJournal {
 /// <summary>
 /// Every file access and both probe flags go through this lock, so two events cannot interleave a
 /// load with a rewrite.
 /// </summary>
 static readonly object gate=new object();
 /// <summary>
 /// Doubles as an allow-list: Read, Add and Event drop any id not found here, so free text such as
 /// an address or key never reaches the file, and Report maps each stored id to its Russian label.
 /// </summary>
 static readonly Dictionary<string,string> labels=new Dictionary<string,string>{{"app_open","Приложение открыто"},{"connect_request","Запрошено подключение"},{"tunnel_started","Туннель запущен"},{"connect_failed","Подключение не удалось"},{"manual_stop","VPN отключён пользователем"},{"permission_revoked","Разрешение VPN отозвано"},{"access_expired","Требуется обновить доступ или войти в аккаунт"},{"network_wifi","Выбрана сеть Wi-Fi"},{"network_mobile","Выбрана мобильная сеть"},{"network_other","Сетевое подключение изменилось"},{"network_lost","Нет внешней сети"},{"probe_ok","Доступ через VPN подтверждён"},{"probe_failed","Проверка доступа через VPN не прошла"},{"probe_backup","Использована запасная проверка связи"},{"recovery_start","Начато восстановление VPN"},{"recovery_failed","Восстановление не удалось"},{"service_stopped","VPN-служба остановлена"},{"diagnostic_check","Запущена проверка подключения"}};
 /// <summary>
 /// Null means no probe has been recorded yet in this process, so the first result is always
 /// logged.
 /// </summary>
 static bool? lastProbe;
 /// <summary>
 /// Remembers whether the previous Backup call reported that the backup check was used.
 /// </summary>
 static bool backup;
 /// <summary>
 /// A row survives only with exactly one '|', a known id, and a positive time no more than 604800 s
 /// (seven days) old and no more than 300 s ahead of now; only the last 200 survivors are kept.
 /// Example with now=1800000100: '1|probe_failed' is too old, '9999999999|probe_ok' is too far
 /// ahead, and 'private_key=secret' is not a known id. Null input, or input over 40000 characters,
 /// gives an empty list.
 /// </summary>
 internal static List<string> Read(string raw,long now){var rows=new List<string>();if(raw==null||raw.Length>40000)return rows;foreach(string row in raw.Split('\n')){var part=row.Split('|');long time;if(part.Length!=2||!labels.ContainsKey(part[1])||!long.TryParse(part[0],out time)||time<=0||time<now-604800L||time>now+300)continue;rows.Add(time+"|"+part[1]);}return rows.Skip(Math.Max(0,rows.Count-200)).ToList();}
 /// <summary>
 /// Ignores unknown ids and non-positive times. A row identical to the last one (same id in the
 /// same second) is skipped, and the oldest rows are dropped so the list never exceeds 200.
 /// </summary>
 internal static void Add(List<string> rows,long now,string id){if(!labels.ContainsKey(id)||now<=0)return;var row=now+"|"+id;if(rows.Count>0&&rows[rows.Count-1]==row)return;rows.Add(row);while(rows.Count>200)rows.RemoveAt(0);}
 static string PathName{get{return Path.Combine(Data.Folder,"diagnostics.bin");}}
 /// <summary>
 /// Files over 50000 bytes are not read. The bytes are decrypted with DPAPI under the current-user
 /// scope and then filtered through Read. Any exception, such as a missing file or data from
 /// another user, yields an empty list, so a damaged journal simply starts over.
 /// </summary>
 static List<string> Load(){try{if(new FileInfo(PathName).Length>50000)return new List<string>();return Read(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(PathName),null,DataProtectionScope.CurrentUser)),Data.Now);}catch{return new List<string>();}}
 /// <summary>
 /// Rewrites the whole journal for each event: load, append, encrypt, write a '.next' file, then
 /// swap it in with File.Replace, or File.Move on the first write, so the old file stays whole
 /// until the new one is complete. Nothing is written when the existing journal is a reparse point.
 /// All exceptions are swallowed, so logging never interrupts the caller.
 /// </summary>
 public static void Event(string id){lock(gate){try{if(!labels.ContainsKey(id))return;var rows=Load();Add(rows,Data.Now,id);Data.PrivateDirectory(Data.Folder);if(File.Exists(PathName)&&(File.GetAttributes(PathName)&FileAttributes.ReparsePoint)!=0)return;var bytes=ProtectedData.Protect(Encoding.UTF8.GetBytes(string.Join("\n",rows)),null,DataProtectionScope.CurrentUser);string next=PathName+".next";File.WriteAllBytes(next,bytes);if(File.Exists(PathName))File.Replace(next,PathName,null);else File.Move(next,PathName);}catch{}}}
 /// <summary>
 /// Logs only the first result and each later change. For example, true, true, false logs probe_ok
 /// and then probe_failed. Calling Event while holding gate works because a C# lock can be
 /// re-entered on the same thread.
 /// </summary>
 public static void Probe(bool healthy){lock(gate){if(lastProbe==null||lastProbe!=healthy)Event(healthy?"probe_ok":"probe_failed");lastProbe=healthy;}}
 /// <summary>
 /// Logs probe_backup only when use goes from false to true. Repeated true calls stay silent until
 /// a false call resets the flag.
 /// </summary>
 public static void Backup(bool used){lock(gate){if(used&&!backup)Event("probe_backup");backup=used;}}
 /// <summary>
 /// After the fixed header, writes one line per stored row: its UTC time in the sortable 'u'
 /// format, then the label. long.Parse and the label lookup cannot fail here because Load returns
 /// only rows that Read accepted.
 /// </summary>
 public static string Report(){lock(gate){var builder=new StringBuilder("Енот VPN · Windows x64 · версия 0.7.6\r\nВремя событий: UTC. До 200 событий за последние 7 дней.\r\nБез почты, адресов сайтов, IP-адресов, паролей и VPN-ключей.\r\n\r\n");foreach(string row in Load()){string[] p=row.Split('|');builder.Append(DateTimeOffset.FromUnixTimeSeconds(long.Parse(p[0])).ToString("u")).Append(" · ").Append(labels[p[1]]).Append("\r\n");}return builder.ToString();}}
 /// <summary>
 /// Checks that 300 adds are capped at 200, that a free-text id is refused, that Read keeps one of
 /// four rows (a foreign id, a too-old time and a far-future time fail), and that oversized input
 /// is rejected.
 /// </summary>
 public static void Tests(Action<bool> check){var rows=new List<string>();for(int i=0;i<300;i++)Add(rows,1800000000+i,"probe_failed");check(rows.Count==200);Add(rows,1800000400,"password=secret user@example.com");check(rows.Count==200);check(Read("1800000000|probe_ok\n1800000000|private_key=secret\n1|probe_failed\n9999999999|probe_ok",1800000100).Count==1);check(Read(new string('a',40001),1800000000).Count==0);}
}
static class SubscriptionView {
 /// <summary>
 /// Uses whole days plus leftover hours and truncates minutes. Example: 90000 s gives d=1 and
 /// h=(90000%86400)/3600=1, so "1 дн. 1 ч."; 3599 s gives d=0 and h=0, so "less than an hour". Zero
 /// or negative time left means access has ended.
 /// </summary>
 public static string Remaining(long end,long now){long s=end-now;if(s<=0)return "Доступ закончился";long d=s/86400,h=s%86400/3600;if(d<=0)return h<=0?"Осталось менее часа":"Осталось: "+h+" ч.";return "Осталось: "+d+" дн."+(h>0?" "+h+" ч.":"");}
 /// <summary>
 /// Accepts only the five listed tariff ids. Any other value, such as a path-like string, falls
 /// back to "one".
 /// </summary>
 public static string Renewal(string id){return new HashSet<string>{"day","one","two","three","five"}.Contains(id)?id:"one";}
 public static void Tests(Action<bool> check){check(Remaining(86400,0)=="Осталось: 1 дн.");check(Remaining(1,0)=="Осталось менее часа");check(Remaining(0,1)=="Доступ закончился");check(Remaining(90000,0)=="Осталось: 1 дн. 1 ч.");check(Renewal("two")=="two");check(Renewal("../../wrong")=="one");}
}

/// <summary>
/// Blocked is true only when an entry in the reply's blocked_devices list has a device_id equal to
/// id. The separate devices list and each entry's blocked flag are not consulted, as the test with
/// "phone" shows. A reply without the key gives false.
/// </summary>
static class DeviceAccess { public static bool Blocked(Dictionary<string,object> result,string id){if(result.ContainsKey("blocked_devices"))foreach(object item in(System.Collections.IEnumerable)result["blocked_devices"])if(Data.Text(Data.Obj(item),"device_id")==id)return true;return false;} public static void Tests(Action<bool> check){var result=new Dictionary<string,object>{{"blocked_devices",new object[]{new Dictionary<string,object>{{"device_id","pc"},{"blocked",true}}}},{"devices",new object[]{new Dictionary<string,object>{{"device_id","phone"}}}}};check(Blocked(result,"pc"));check(!Blocked(result,"phone"));check(!Blocked(result,"unknown"));check(!Blocked(new Dictionary<string,object>(),"pc"));var empty=new Dictionary<string,object>{{"blocked_devices",new object[0]}};check(!Blocked(empty,"pc"));}}
/// <summary>
/// Every state flag change calls Invalidate, so OnPaint redraws with the new colors at once.
/// </summary>
sealed class CalbevanButton:Button{
 public bool Primary{get{return primary;}set{primary=value;Invalidate();}}
 /// <summary>
 /// UserPaint with double buffering leaves all drawing to OnPaint without flicker. ResizeRedraw
 /// repaints on resize because the corner radius depends on the height.
 /// </summary>
 public CalbevanButton(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
  FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;UseVisualStyleBackColor=false;
  BackColor=Color.FromArgb(16,21,18);Font=new Font("Segoe UI Semibold",11);Cursor=Cursors.Hand;}
 bool hover,pressed,primary;
 protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
 protected override void OnMouseLeave(EventArgs e){hover=false;pressed=false;Invalidate();base.OnMouseLeave(e);}
 /// <summary>
 /// Only the left mouse button shows the pressed look.
 /// </summary>
 protected override void OnMouseDown(MouseEventArgs e){pressed=e.Button==MouseButtons.Left;Invalidate();base.OnMouseDown(e);}
 protected override void OnMouseUp(MouseEventArgs e){pressed=false;Invalidate();base.OnMouseUp(e);}
 /// <summary>
 /// Space shows the pressed look, matching the key that clicks a button.
 /// </summary>
 protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Space){pressed=true;Invalidate();}base.OnKeyDown(e);}
 protected override void OnKeyUp(KeyEventArgs e){pressed=false;Invalidate();base.OnKeyUp(e);}
 protected override void OnGotFocus(EventArgs e){Invalidate();base.OnGotFocus(e);}
 /// <summary>
 /// Clears pressed so a Space held while focus moves away does not leave the button looking stuck.
 /// </summary>
 protected override void OnLostFocus(EventArgs e){pressed=false;Invalidate();base.OnLostFocus(e);}
 protected override void OnEnabledChanged(EventArgs e){Invalidate();base.OnEnabledChanged(e);}
 protected override void OnPaint(PaintEventArgs e){
  // Clears to the parent's color so the area outside the rounded corners blends with the
  // container.
  e.Graphics.Clear(Parent==null?BackColor:Parent.BackColor);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
  // Disabled wins first. Within the primary and secondary palettes, pressed wins over hover.
  Color fill=!Enabled?Color.FromArgb(38,48,41):Primary?(pressed?Color.FromArgb(160,211,88):hover?Color.FromArgb(207,255,144):Color.FromArgb(196,248,120)):(pressed?Color.FromArgb(46,64,51):hover?Color.FromArgb(35,49,40):Color.FromArgb(27,37,31));
  var text=!Enabled?Color.FromArgb(128,145,134):Primary?Color.FromArgb(16,21,18):Color.FromArgb(242,246,236);
  // 24 logical pixels scaled by DPI, capped at half the inner height so opposite arcs never
  // overlap. For example, at 144 DPI the radius would be 36, but a 50 px tall button caps it at
  // 24.
  float radius=Math.Min(24f*e.Graphics.DpiX/96f,(Height-2)/2f),diameter=radius*2;var r=new RectangleF(1,1,Width-2,Height-2);
  using(var path=new GraphicsPath()){path.AddArc(r.Left,r.Top,diameter,diameter,180,90);path.AddArc(r.Right-diameter,r.Top,diameter,diameter,270,90);path.AddArc(r.Right-diameter,r.Bottom-diameter,diameter,diameter,0,90);path.AddArc(r.Left,r.Bottom-diameter,diameter,diameter,90,90);path.CloseFigure();
   // A focused, enabled button gets a 2 px lime border. Otherwise the primary border matches the
   // fill, so it looks borderless.
   using(var brush=new SolidBrush(fill))e.Graphics.FillPath(brush,path);using(var pen=new Pen(Focused&&Enabled?Color.FromArgb(196,248,120):(Primary?fill:Color.FromArgb(62,80,68)),Focused?2:1))e.Graphics.DrawPath(pen,path);}
  // Text is inset 10 px at the sides and 4 px at top and bottom. NoPrefix shows '&' literally
  // instead of as a mnemonic.
  TextRenderer.DrawText(e.Graphics,Text,Font,new Rectangle(10,4,Width-20,Height-8),text,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak|TextFormatFlags.NoPrefix);
  // The dotted focus rectangle appears only when Windows asks for keyboard focus cues.
  if(Focused&&ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics,new Rectangle(7,7,Width-14,Height-14),text,fill);}}
/// <summary>
/// Returns an empty path for a non-positive size. The diameter is clamped to the shorter side, so
/// 100x40 with radius 30 gives diameter 40, a pill. A non-positive radius gives a plain rectangle.
/// The caller disposes the path.
/// </summary>
static class DesktopArt { public static GraphicsPath Rounded(RectangleF r,float radius){var path=new GraphicsPath();if(r.Width<=0||r.Height<=0)return path;float diameter=Math.Min(radius*2,Math.Min(r.Width,r.Height));if(diameter<=0){path.AddRectangle(r);return path;}path.AddArc(r.Left,r.Top,diameter,diameter,180,90);path.AddArc(r.Right-diameter,r.Top,diameter,diameter,270,90);path.AddArc(r.Right-diameter,r.Bottom-diameter,diameter,diameter,0,90);path.AddArc(r.Left,r.Bottom-diameter,diameter,diameter,90,90);path.CloseFigure();return path;}
 /// <summary>
 /// Icons are drawn on a 32x32 grid scaled into r, and the pen width scales with them. The Graphics
 /// state is saved and restored so the transform does not leak to later drawing. Names match the
 /// navigation labels, and any other name draws a circled question mark.
 /// </summary>
 public static void Icon(Graphics g,string name,RectangleF r,Color color){var state=g.Save();g.TranslateTransform(r.X,r.Y);g.ScaleTransform(r.Width/32f,r.Height/32f);using(var pen=new Pen(color,2.3f)){pen.StartCap=pen.EndCap=LineCap.Round;pen.LineJoin=LineJoin.Round;if(name=="VPN"){var p=new PointF[]{new PointF(3,14),new PointF(16,3),new PointF(29,14),new PointF(27,14),new PointF(27,29),new PointF(19,29),new PointF(19,20),new PointF(13,20),new PointF(13,29),new PointF(5,29),new PointF(5,14)};using(var brush=new SolidBrush(color))g.FillPolygon(brush,p);}else if(name=="Подписка"){using(var path=new GraphicsPath()){path.AddLines(new PointF[]{new PointF(5,3),new PointF(27,3),new PointF(29,5),new PointF(29,11)});path.AddBezier(29,11,21,11,21,21,29,21);path.AddLines(new PointF[]{new PointF(29,21),new PointF(29,27),new PointF(27,29),new PointF(5,29),new PointF(3,27),new PointF(3,21)});path.AddBezier(3,21,11,21,11,11,3,11);path.AddLine(3,11,3,5);path.CloseFigure();g.DrawPath(pen,path);}for(int y=7;y<27;y+=5)g.DrawLine(pen,20,y,20,y+1);}
  else if(name=="Мои устройства"){g.DrawRectangle(pen,2,4,21,17);g.DrawLine(pen,6,26,16,26);g.DrawLine(pen,12,21,12,26);g.DrawRectangle(pen,21,13,9,17);g.DrawLine(pen,24,26,27,26);}
  else if(name=="Аккаунт"){g.DrawEllipse(pen,10,2,12,12);g.DrawArc(pen,4,18,24,20,180,180);g.DrawLine(pen,4,28,28,28);}
  else if(name=="Исключения из VPN"){g.DrawEllipse(pen,2,15,8,8);g.DrawEllipse(pen,21,2,8,8);g.DrawEllipse(pen,21,22,8,8);g.DrawLine(pen,10,17,22,8);g.DrawLine(pen,10,21,22,25);}
  else if(name=="Настройки"){var p=new PointF[24];for(int i=0;i<24;i++){double a=i*Math.PI/12;float d=i%3==0?15:12;p[i]=new PointF(16+(float)Math.Cos(a)*d,16+(float)Math.Sin(a)*d);}g.DrawPolygon(pen,p);g.DrawEllipse(pen,11,11,10,10);}
  else{g.DrawEllipse(pen,3,3,26,26);using(var font=new Font("Segoe UI Semibold",20,GraphicsUnit.Pixel))using(var brush=new SolidBrush(color))g.DrawString("?",font,brush,9,1);}}g.Restore(state);}}
/// <summary>
/// With Card set, the panel paints a bordered rounded box in its BackColor and clears the
/// background to the parent's color so the corners show through. Without Card it paints as a normal
/// panel.
/// </summary>
sealed class DesktopPanel:Panel{public bool Card;public DesktopPanel(){DoubleBuffered=true;SetStyle(ControlStyles.ResizeRedraw,true);BackColor=Color.FromArgb(16,23,19);}
 protected override void OnPaintBackground(PaintEventArgs e){if(Card&&Parent!=null)e.Graphics.Clear(Parent.BackColor);else base.OnPaintBackground(e);}
 /// <summary>
 /// The 1 px inset and the Width-3 and Height-3 size keep the border pen inside the client area.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;if(Card)using(var path=DesktopArt.Rounded(new RectangleF(1,1,Width-3,Height-3),20))using(var brush=new SolidBrush(BackColor))using(var pen=new Pen(Color.FromArgb(57,74,64))){e.Graphics.FillPath(brush,path);e.Graphics.DrawPath(pen,path);}base.OnPaint(e);}}
sealed class BrandMark:Control{public BrandMark(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
 /// <summary>
 /// Scales a 108x108 design grid to the control. It reads Parent.BackColor, so it expects to be
 /// inside a parent when painted.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.Clear(Parent.BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;g.ScaleTransform(Width/108f,Height/108f);
  using(var path=new GraphicsPath()){path.AddLines(new[]{new PointF(23,44),new PointF(20,22),new PointF(41,31),new PointF(67,31),new PointF(88,22),new PointF(85,44)});path.AddBezier(85,44,97,67,81,90,54,92);path.AddBezier(54,92,27,90,11,67,23,44);path.CloseFigure();using(var brush=new SolidBrush(Color.FromArgb(169,182,196)))g.FillPath(brush,path);}
  // Layers are filled in order, each painting over the ones before it, so reordering these blocks
  // changes the picture.
  using(var brush=new SolidBrush(Color.FromArgb(38,50,64))){g.FillPolygon(brush,new[]{new PointF(27,32),new PointF(29,44),new PointF(38,36)});g.FillPolygon(brush,new[]{new PointF(81,32),new PointF(70,36),new PointF(79,44)});using(var face=new GraphicsPath()){face.AddBezier(23,53,31,41,45,44,54,54);face.AddBezier(54,54,63,44,77,41,85,53);face.AddLine(85,53,80,69);face.AddBezier(80,69,68,75,61,68,54,64);face.AddBezier(54,64,47,68,40,75,28,69);face.CloseFigure();g.FillPath(brush,face);}}
  using(var eye=new SolidBrush(Color.FromArgb(196,248,120))){g.FillEllipse(eye,35,51,8,8);g.FillEllipse(eye,65,51,8,8);}
  using(var nose=new SolidBrush(Color.FromArgb(236,240,244))){g.FillPolygon(nose,new[]{new PointF(40,76),new PointF(54,63),new PointF(68,76),new PointF(54,87)});using(var mouth=new SolidBrush(Color.FromArgb(16,21,18)))g.FillPolygon(mouth,new[]{new PointF(47,74),new PointF(61,74),new PointF(54,81)});}}}
sealed class DesktopNav:Button{
 /// <summary>
 /// Setting Glyph or Selected does not repaint by itself; the owner must call Invalidate
 /// afterwards.
 /// </summary>
 public string Glyph;public bool Selected;bool hover;
 public DesktopNav(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Cursor=Cursors.Hand;TabStop=true;}
 protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
 protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
 protected override void OnGotFocus(EventArgs e){Invalidate();base.OnGotFocus(e);}
 protected override void OnLostFocus(EventArgs e){Invalidate();base.OnLostFocus(e);}
 protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.Clear(Parent.BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;var color=Selected?Color.FromArgb(203,255,124):Color.FromArgb(181,194,196);
  // The rounded gradient background appears only when the entry is selected, hovered or focused.
  // Otherwise only the icon and text are drawn over the parent color.
  if(Selected||hover||Focused)using(var path=DesktopArt.Rounded(new RectangleF(1,1,Width-3,Height-3),20))using(var brush=new LinearGradientBrush(ClientRectangle,Selected?Color.FromArgb(53,72,39):Color.FromArgb(29,41,34),Color.FromArgb(29,43,31),0f))using(var pen=new Pen(Selected?Color.FromArgb(100,133,64):Color.FromArgb(54,73,61))){g.FillPath(brush,path);g.DrawPath(pen,path);}
  // A 26 px icon sits at x=21, centered vertically, and the text starts at x=60 to clear it.
  DesktopArt.Icon(g,Glyph,new RectangleF(21,Height/2-13,26,26),color);TextRenderer.DrawText(g,Text,Font,new Rectangle(60,0,Width-64,Height),color,TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak);}}
/// <summary>
/// The round power button of the home page. In AccessMode it is a wide bar showing its Text
/// (sign in, or choose a tariff when NeedsSubscription); otherwise a ring that turns lime once the
/// link is Connected and dims while Working.
/// </summary>
sealed class PowerButton:Button{public bool AccessMode,Connected,NeedsSubscription,Working;
 public PowerButton(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true);FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Cursor=Cursors.Hand;}
 protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.Clear(Parent==null?BackColor:Parent.BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;var lime=Color.FromArgb(196,248,120);
  // In access mode the button is a pill whose fill color is chosen with disabled first, then amber
  // when a subscription is needed, then lime.
  if(AccessMode){using(var path=DesktopArt.Rounded(new RectangleF(1,1,Width-3,Height-3),Height/2f))using(var brush=new SolidBrush(!Enabled?Color.FromArgb(38,48,41):NeedsSubscription?Color.FromArgb(255,214,102):lime))g.FillPath(brush,path);
   // Returns early so the power ring is not drawn.
   TextRenderer.DrawText(g,Text,Font,ClientRectangle,Color.FromArgb(16,21,18),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak|TextFormatFlags.NoPrefix);return;}
  // The ring is the largest centered square with 8 px of margin. Its color is gray when disabled
  // or working, lime when connected and near-white otherwise.
  float size=Math.Min(Width,Height)-8;var ring=new RectangleF((Width-size)/2,(Height-size)/2,size,size);var color=!Enabled||Working?Color.FromArgb(128,145,134):Connected?lime:Color.FromArgb(242,246,236);
  using(var brush=new SolidBrush(Connected?Color.FromArgb(36,58,33):Color.FromArgb(25,36,29)))g.FillEllipse(brush,ring);
  // For a 120 px ring, the outline is 4 px wide, the icon stroke about 8.6 px, and the icon box is
  // inset 36 px on each side, so it is 48 px. The arc starts at -60° and sweeps 300°, which leaves
  // a 60° gap centered at the top for the vertical stroke.
  using(var pen=new Pen(color,Math.Max(2,size/30))){g.DrawEllipse(pen,ring);pen.Width=Math.Max(3,size/14);pen.StartCap=pen.EndCap=LineCap.Round;var icon=RectangleF.Inflate(ring,-size*.3f,-size*.3f);g.DrawArc(pen,icon,-60,300);g.DrawLine(pen,ring.X+size/2,icon.Y-size*.06f,ring.X+size/2,icon.Y+icon.Height*.45f);}}}
/// <summary>
/// An on/off switch drawn after its Text; it works as the CheckBox it is.
/// </summary>
sealed class RecoverySwitch:CheckBox{public RecoverySwitch(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true);Cursor=Cursors.Hand;}
 /// <summary>
 /// Needed because UserPaint means a change in Checked would not otherwise be redrawn.
 /// </summary>
 protected override void OnCheckedChanged(EventArgs e){Invalidate();base.OnCheckedChanged(e);}
 /// <summary>
 /// The track is at most 28 px tall and 1.8 times as wide, right-aligned with 2 px to spare. For
 /// example, Height 40 gives a 28 x 50.4 track.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.Clear(Parent==null?BackColor:Parent.BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;float h=Math.Min(28,Height-4),w=h*1.8f;var track=new RectangleF(Width-w-2,(Height-h)/2,w,h);
  using(var path=DesktopArt.Rounded(track,h/2))using(var brush=new SolidBrush(Checked?Color.FromArgb(196,248,120):Color.FromArgb(57,74,64)))g.FillPath(brush,path);
  // The knob is inset 3 px and moves to the right end of the track when checked.
  using(var knob=new SolidBrush(Checked?Color.FromArgb(16,21,18):Color.FromArgb(186,198,183)))g.FillEllipse(knob,Checked?track.Right-h+3:track.X+3,track.Y+3,h-6,h-6);
  // Text fills the space left of the track minus an 8 px gap, right-aligned and cut with an
  // ellipsis when too long.
  TextRenderer.DrawText(g,Text,Font,new Rectangle(0,0,Math.Max(0,(int)track.X-8),Height),ForeColor,TextFormatFlags.VerticalCenter|TextFormatFlags.Right|TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis);}}
/// <summary>
/// The messages button: an envelope, with a lime mark while an update waits.
/// </summary>
sealed class InboxButton:Button{public bool HasUpdate;
 public InboxButton(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Cursor=Cursors.Hand;}
 /// <summary>
 /// A 26x18 envelope centered in the control.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.Clear(Parent==null?BackColor:Parent.BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;var r=new RectangleF(Width/2f-13,Height/2f-9,26,18);
  // The flap's V reaches 60% of the envelope height. The outline turns lime when the button has
  // focus.
  using(var pen=new Pen(Focused?Color.FromArgb(196,248,120):Color.FromArgb(186,198,183),2)){g.DrawRectangle(pen,r.X,r.Y,r.Width,r.Height);g.DrawLines(pen,new[]{new PointF(r.X,r.Y),new PointF(r.X+r.Width/2,r.Y+r.Height*.6f),new PointF(r.Right,r.Y)});}
  // An 11 px dot overlaps the envelope's top-right corner. Setting HasUpdate does not repaint by
  // itself.
  if(HasUpdate)using(var mark=new SolidBrush(Color.FromArgb(196,248,120)))g.FillEllipse(mark,r.Right-5,r.Y-7,11,11);}}
/// <summary>
/// The country button; the Netherlands is the only server.
/// </summary>
sealed class CountryButton:Button{public CountryButton(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true);FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Cursor=Cursors.Hand;Text="Нидерланды";AccessibleName="Страна: Нидерланды";}
 protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.Clear(Parent==null?BackColor:Parent.BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;
  using(var path=DesktopArt.Rounded(new RectangleF(1,1,Width-3,Height-3),Height/2f))using(var brush=new SolidBrush(Color.FromArgb(25,36,29)))using(var pen=new Pen(Focused?Color.FromArgb(196,248,120):Color.FromArgb(57,74,64))){g.FillPath(brush,path);g.DrawPath(pen,path);}
  // Three 6 px bands, 27 px wide, stack to 18 px and are centered vertically by top=Height/2-9.
  int top=Height/2-9;var stripes=new[]{Color.FromArgb(174,28,40),Color.White,Color.FromArgb(33,70,139)};for(int i=0;i<3;i++)using(var brush=new SolidBrush(stripes[i]))g.FillRectangle(brush,20,top+i*6,27,6);
  // The text starts at x=58, clear of the flag, and is cut with an ellipsis when too long.
  TextRenderer.DrawText(g,Text,Font,new Rectangle(58,0,Width-70,Height),Color.FromArgb(242,246,236),TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis);}}
}
