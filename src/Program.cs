/*
 * Starts the diagnostic tool and holds a few small dialog types. Main handles an elevated
 * finish-service helper run and exits at once. Otherwise, on Windows, it adds a desktop shortcut
 * (when not elevated), waits for any handoff, and claims a single-instance lock, replacing an
 * older running copy where it can, before RunWindow opens DiagnosticForm. RunWindow turns the
 * "-elevated" command-line flags into a startup maintenance action. The backup-location dialog
 * asks for a folder and rejects one at or inside the program's own install and data roots.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.IO; using System.Linq; using System.Management; using System.Net; using System.Net.NetworkInformation; using System.Security.Principal; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Windows.Forms; using Microsoft.Win32; using System.Diagnostics;
namespace PrilaVia {
 /// <summary>
 /// Modal dialog whose result is OK only after the accept handler has checked the path.
 /// SelectedPath trims the box's text on each read, so surrounding spaces never reach the checks or
 /// the caller.
 /// </summary>
 sealed class MilelixBackupLocationDialog : Form{readonly TextBox path;internal string SelectedPath{get{return path.Text.Trim();}}internal MilelixBackupLocationDialog(){Text="محل ذخیره پشتیبان";Font=MilelixTheme.UiFont(10F);BackColor=MilelixDialogs.Background;ForeColor=MilelixDialogs.Ink;AutoScaleDimensions=new SizeF(96F,96F);AutoScaleMode=AutoScaleMode.Dpi;RightToLeft=RightToLeft.Yes;RightToLeftLayout=false;StartPosition=FormStartPosition.CenterParent;MinimumSize=new Size(640,370);ClientSize=new Size(740,340);MinimizeBox=false;MaximizeBox=false;
// Five fixed-height rows: title, hint, path input, warning and buttons. The resize callback passed
// to MilelixDialogFrame later changes rows 2 and 4.
var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=5,RightToLeft=RightToLeft.Yes};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));foreach(float height in new[]{42F,52F,45F,66F,55F})layout.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
layout.Controls.Add(new Label{Text="پشتیبان را کجا ذخیره کنیم؟",Dock=DockStyle.Fill,Font=MilelixTheme.UiFont(14F,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,ForeColor=MilelixDialogs.Brand,UseCompatibleTextRendering=true},0,0);
layout.Controls.Add(new Label{Text="مسیر پیش‌فرض آماده است. می‌توانید نشانی دیگری وارد کنید یا پوشه را انتخاب کنید.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,UseCompatibleTextRendering=true},0,1);
var input=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty,RightToLeft=RightToLeft.Yes};input.RowStyles.Add(new RowStyle(SizeType.Percent,100F));input.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));input.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,165F));
// The path box stays left-to-right inside the right-to-left form so drive letters and separators
// display in order. It starts with the default backup root.
path=new TextBox{Text=MilelixDataFiles.DefaultBackupRoot,Dock=DockStyle.Fill,RightToLeft=RightToLeft.No,Margin=new Padding(0,8,8,0),AccessibleName="نشانی پوشه ذخیره پشتیبان"};var browse=MilelixDialogs.Button("انتخاب پوشه",false);
browse.Dock=DockStyle.Fill;
// The folder picker opens at the typed folder only if it exists; otherwise it opens at the user's
// Personal folder. Cancelling the picker leaves the text unchanged.
browse.Click+=delegate{using(var folder=new FolderBrowserDialog{Description="پوشه مقصد پشتیبان را انتخاب کنید",SelectedPath=Directory.Exists(path.Text)?path.Text:Environment.GetFolderPath(Environment.SpecialFolder.Personal),ShowNewFolderButton=true}){if(folder.ShowDialog(this)==DialogResult.OK)path.Text=folder.SelectedPath;}};input.Controls.Add(path,0,0);input.Controls.Add(browse,1,0);layout.Controls.Add(input,0,2);
layout.Controls.Add(new Label{Text="در مسیر انتخاب‌شده یک پوشه جدا با تاریخ ساخته می‌شود. پشتیبان حاوی اطلاعات خصوصی است؛ محل مطمئنی انتخاب کنید.",Dock=DockStyle.Fill,ForeColor=MilelixDialogs.Muted,TextAlign=ContentAlignment.MiddleLeft,UseCompatibleTextRendering=true},0,3);
// Setting DialogResult on the cancel button makes it close the form with Cancel without a click
// handler.
var actions=MilelixDialogs.Table(3);actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,180F));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,180F));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));var accept=MilelixDialogs.Button("تأیید مسیر",true);var cancel=MilelixDialogs.Button("انصراف",false);accept.Width=cancel.Width=170;accept.Height=cancel.Height=42;cancel.DialogResult=DialogResult.Cancel;
// Every failed check throws IOException, and the catch shows its message as a warning while the
// dialog stays open. For example, "backups" fails the rooted-path check. A folder equal to a root,
// or inside one after CleanPath, is also rejected.
accept.Click+=delegate{try{if(String.IsNullOrWhiteSpace(SelectedPath)||!Path.IsPathRooted(SelectedPath))throw new IOException("نشانی کامل پوشه را وارد کنید؛ مثلاً D:\\MilelixBackups");MilelixDataFiles.RequirePlainPath(SelectedPath);foreach(var root in MilelixDataFiles.Roots()) if(MilelixDataFiles.CleanPath(root.Path)==MilelixDataFiles.CleanPath(SelectedPath)||MilelixDataFiles.Inside(SelectedPath,root.Path))throw new IOException("پوشه پشتیبان را خارج از پوشه نصب و داده‌های درسان‌دسک انتخاب کنید.");DialogResult=DialogResult.OK;Close();}catch(Exception problem){MilelixDialogs.Show(this,new MilelixDialogModel{Title="مسیر قابل استفاده نیست",Summary=problem.Message,Tone=DialogTone.Warning});}};
actions.Controls.Add(accept,0,0);actions.Controls.Add(cancel,1,0);layout.Controls.Add(actions,0,4);AcceptButton=accept;CancelButton=cancel;Controls.Add(layout);
// Scale is the current padding over its 24-pixel design value, never below 1. The input stacks
// when width < 600×scale, so at scale 1.5 below 900 pixels the box and button share one column and
// row 2 doubles from 52 to 104 scaled. The callback returns the rows' total height plus vertical
// padding, rounded up.
new MilelixDialogFrame(this,layout,delegate{return Math.Max(1F,layout.Padding.Left/24F);},delegate(int width,float scale){var stacked=width<600F*scale;Control[] cells={path,browse};ColumnStyle[] columns=stacked?new[]{new ColumnStyle(SizeType.Percent,100F)}:new[]{new ColumnStyle(SizeType.Percent,100F),new ColumnStyle(SizeType.Absolute,170F*scale)};MilelixTableLayout.Rebuild(input,cells,cells,MilelixTableMap.Pair(stacked),columns);layout.RowStyles[2].Height=(stacked?104F:52F)*scale;layout.RowStyles[4].Height=MilelixDialogFrame.Wrap(actions,new[]{accept,cancel},new[]{accept,cancel},width-layout.Padding.Horizontal,scale);return(int)Math.Ceiling(layout.RowStyles.Cast<RowStyle>().Sum(row=>row.Height)+layout.Padding.Vertical);});}}
 /// <summary>
 /// Instance holds the single-instance lock only while the main window runs, and is null before and
 /// after.
 /// </summary>
 static class Program{internal static MilelixSingleInstance Instance;
 /// <summary>
 /// This check runs before the shortcut and single-instance steps, so the helper never touches the
 /// desktop or the lock. Its result becomes the process exit code.
 /// </summary>
 [STAThread]static void Main(string[] args){if(args!=null&&args.Contains("--finish-service-elevated")){Environment.ExitCode=MilelixFinishStep.RunElevatedHelper(args);return;}
// Any argument ending in "-elevated", or starting with "--fix-elevated=", marks an elevated
// relaunch.
bool elevated=args!=null&&args.Any(a=>a.EndsWith("-elevated",StringComparison.OrdinalIgnoreCase)||a.StartsWith("--fix-elevated=",StringComparison.Ordinal));
// Runs only on Windows (backslash separator) and not in an elevated run. A failure to create the
// shortcut is ignored.
if(!elevated&&Path.DirectorySeparatorChar=='\\')
try{MilelixShortcut.EnsureOnDesktop(Application.ExecutablePath);}catch{}
MilelixSingleInstance.WaitForHandoff(args);
if(Path.DirectorySeparatorChar!='\\'){RunWindow(args);return;}
// Disposing the instance at the end of the using block follows the window's run.
using(MilelixSingleInstance instance=new MilelixSingleInstance(MilelixSingleInstance.CurrentName()))
 {if(!instance.Owns)
   {MilelixReplaceResult outcome=instance.ReplaceOlder(new Version(DiagnosticEngine.CurrentVersion));
    // Blocked shows a warning. The code then falls through to activate the existing window and
    // exit.
    if(outcome==MilelixReplaceResult.Blocked){Application.EnableVisualStyles();MilelixDialogs.Notice(null,"نسخهٔ قدیمی عیب‌یاب باز است","نسخهٔ "+instance.OtherVersion+" عیب‌یاب هنوز باز است و بسته نشد. آن پنجره را ببندید و دوباره همین برنامه را باز کنید.",DialogTone.Warning);}
    // Only Replaced lets this copy continue to the window.
    if(outcome!=MilelixReplaceResult.Replaced){instance.ActivateExisting();return;}}
  Instance=instance;RunWindow(args);Instance=null;}}

 static void RunWindow(string[] args){MilelixNetworkSettings.Load();
 // Surface any unexpected failure as a readable message instead of the
 // default .NET "an error occurred" box.
 Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
 Application.ThreadException+=delegate(object sender,ThreadExceptionEventArgs e){ShowFatalError(e.Exception);};
 AppDomain.CurrentDomain.UnhandledException+=delegate(object sender,UnhandledExceptionEventArgs e){ShowFatalError(e.ExceptionObject as Exception);};
 Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
 bool forceSystemAdmin=args!=null&&args.Any(a=>String.Equals(a,"--reinstall-elevated",StringComparison.OrdinalIgnoreCase));
 // The array is scanned in order and a later match overwrites an earlier one. A "--fix-elevated="
 // argument overrides every action.
 string maintenanceAction=args!=null&&args.Contains("--repair-time-elevated")?"time":null;
 foreach(var action in new[]{"random-id","cache","connections-backup","connections-restore","dns","dns-restore","restart-service","repair-service","full-uninstall"})
  if(args!=null&&args.Contains("--"+action+"-elevated"))maintenanceAction=action;
 var sid=args==null?null:args.FirstOrDefault(a=>a.StartsWith("--data-user-sid=",StringComparison.Ordinal));
 var fixArg=args==null?null:args.FirstOrDefault(a=>a.StartsWith("--fix-elevated=",StringComparison.Ordinal));if(fixArg!=null)maintenanceAction="fix";
// Substring(16) and Substring(15) drop the prefixes "--data-user-sid=" and "--fix-elevated=",
// which are exactly 16 and 15 characters long.
Application.Run(new DiagnosticForm(forceSystemAdmin){StartupMaintenanceAction=maintenanceAction,StartupDataUserSid=sid==null?null:sid.Substring(16),StartupFixScope=fixArg==null?null:fixArg.Substring(15)});}
 static void ShowFatalError(Exception exception)
 {string detail=exception==null?"خطای پیش‌بینی‌نشده":exception.ToString();
  try
   {MilelixDialogs.Notice(Form.ActiveForm,"اجرای ابزار کامل نشد","برنامه با خطای پیش‌بینی‌نشده روبه‌رو شد. جزئیات را برای پشتیبانی کپی کنید.",DialogTone.Error,detail);
  }
 catch
  {MessageBox.Show(detail,"MilelixDesk Diagnostic",MessageBoxButtons.OK,MessageBoxIcon.Error);}}}
 /// <summary>
 /// A caption/value pair shown in a dialog. LeftToRight defaults to false.
 /// </summary>
 internal sealed class DialogFact
 {internal string Caption,Value;internal bool LeftToRight;internal DialogFact(string caption,string value,bool leftToRight=false){Caption=caption;Value=value;LeftToRight=leftToRight;}}
 internal sealed class DialogStep
 {internal string Title,Body;internal DialogStep(string title,string body){Title=title;Body=body;}}
 /// <summary>
 /// Defaults let callers set only the fields they need. PrimaryResult is OK unless changed.
 /// </summary>
 internal sealed class MilelixDialogModel
 {internal string Title="عیب‌یاب درسان‌دسک";internal string Summary="";internal string Notice="";internal string Details="";internal string PrimaryText="متوجه شدم";internal string CancelText="انصراف";internal string LogPath;internal string SecondaryText;internal readonly List<DialogFact> Facts=new List<DialogFact>();internal readonly List<DialogStep> Steps=new List<DialogStep>();
  internal bool Confirmation,ShowSecondary,RepairOffer;internal DialogTone Tone;internal DialogResult PrimaryResult=DialogResult.OK;}
}
