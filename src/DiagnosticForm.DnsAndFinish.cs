/*
 * Runs two Windows-only maintenance actions from the form: a DNS check-and-repair loop and a final
 * step that runs a service and opens the desktop app. Both disable the update UI while they run
 * and set updateInProgress. Both re-enable the UI in a finally block. Scans, repairs and the
 * finish step run on the thread pool through Task.Run. Their results are logged and shown back on
 * the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed partial class DiagnosticForm : Form
    {
        private async void DnsClick(object sender, EventArgs e)
        {
            // During a batch repair the click is handed to the batch DNS fix instead of the
            // interactive loop.
            if(BatchRepairRunning){ await DnsBatchFixAsync(); return; }
            if (ActionsBusy) return;
            // The backslash separator stands in for a Windows check.
            if (Path.DirectorySeparatorChar != '\\') { ShowActionError(new PlatformNotSupportedException("این گزینه فقط در ویندوز اجرا می‌شود.")); return; }
            // Each pass rescans from scratch. Choosing Retry, declining the confirmation, or
            // completing a repair all return here, so the loop ends only on Cancel, None, a failed
            // CanStartMaintenance or an exception.
            try { while(true){ SetUpdateUiEnabled(false); updateInProgress=true; progressLabel.Text="بررسی دو دامنه و چهار DNS؛ تنظیمات تغییر نمی‌کند...";
                var scan=await Task.Run(()=>MilelixDnsProbe.Scan());
                var adapters=await Task.Run(()=>MilelixDnsRepair.Adapters()); var policyLimit=await Task.Run(()=>MilelixDnsRepair.PolicyReason());
                // The scan result is recorded before the user chooses anything, so every check is
                // logged even when cancelled.
                var check=new MaintenanceResult{Success=scan.Healthy,Message=scan.Describe()};check.CreateFolder("DnsChecks");check.Log(check.Message);RecordMaintenanceResult("بررسی DNS",check);
                MilelixDnsAdapter selected;DialogResult picked;
                using(var dlg=new MilelixDnsDialog(scan,adapters,policyLimit)){picked=dlg.ShowDialog(this);selected=dlg.SelectedAdapter;}
                // The UI is re-enabled while the choice dialog and the confirmation are open.
                updateInProgress=false;SetUpdateUiEnabled(true);if(picked==DialogResult.Cancel||picked==DialogResult.None)return;
                // Yes means DNS and No means hosts. Any result other than Retry, Cancel or None
                // falls through to restoring the last change.
                bool dns=picked==DialogResult.Yes, hosts=picked==DialogResult.No;if(picked==DialogResult.Retry)continue;
                if(!CanStartMaintenance("dns"))return;
                var title=dns?"تنظیم DNS پاسخ‌گو":hosts?"ثبت دامنه‌ها در hosts":"بازگردانی تنظیمات شبکه";
                var summary=dns?"DNS کارت شبکهٔ «"+(selected==null?"":selected.Name)+"» روی این سرورها تنظیم می‌شود:\r\n"+string.Join("، ",scan.WorkingServers):(hosts?"دامنه‌های درسان‌دسک در فایل hosts به آی‌پی "+MilelixDnsProbe.Expected+" وصل می‌شوند.":"آخرین تغییر DNS یا hosts این ابزار برگردانده می‌شود.");
                var model=new MilelixDialogModel{Title=title,Summary=summary,Confirmation=true,PrimaryText="انجام تغییر",Tone=DialogTone.Warning,Notice=dns?"روی همهٔ سایت‌ها در این کارت شبکه اثر دارد. اگر آزمون نهایی رد شود، خودکار برمی‌گردد.":(hosts?"اگر آی‌پی سرور درسان‌دسک عوض شود، باید این تغییر برگردانده شود.":""),Details=hosts?string.Join("\r\n",MilelixDnsProbe.Hosts):""};
                if(MilelixDialogs.Show(this,model)!=DialogResult.Yes)continue;
                SetUpdateUiEnabled(false);updateInProgress=true;progressLabel.Text=title+" و بررسی نتیجه...";
                // With DNS chosen and no adapter selected, null is passed to SetMilelixDns.
                var result=await Task.Run(()=>dns?MilelixDnsRepair.SetMilelixDns(selected):(hosts?MilelixDnsRepair.RepairHosts():MilelixDnsRepair.RestoreLastChange()));ShowMaintenanceResult(title,result);
            } }
            catch(Exception ex){ShowActionError(ex);} finally{updateInProgress=false;SetUpdateUiEnabled(true);}
        }

        private async void FinishMilelixDeskClick(object sender, EventArgs e)
        {
            // finishRunning blocks a second concurrent run.
            if(finishRunning||IsDisposed||Path.DirectorySeparatorChar!='\\')return;
            finishRunning=true;var releaseToken=false;
            // Polls every 200 ms until other actions finish. releaseToken stays false until then,
            // so an early return leaves the UI state untouched.
            try{while(!IsDisposed&&(ActionsBusy||freshOffersRunning||BatchRepairRunning))await Task.Delay(200);if(IsDisposed)return;
                releaseToken=true;updateInProgress=true;SetUpdateUiEnabled(false);progressLabel.Text="در حال اجرای سرویس و باز کردن درسان‌دسک...";
                // native is assigned inside the task, so it is read only after the await.
                var admin=IsRunningAsAdministrator();NativeMilelixFinishOperations native=null;var outcome=await Task.Run(()=>{native=new NativeMilelixFinishOperations(admin);return MilelixFinishStep.Run(native,admin);});
                outcome.LogPath=native.LogPath;var allLines=outcome.Lines.Concat(native.Lines).ToList();
                // A failed log append is ignored.
                try{File.AppendAllText(native.LogPath,string.Join("\r\n",outcome.Lines.ToArray())+"\r\n",Encoding.UTF8);}catch{}
                maintenanceNotes.Add(new TechnicalEntry{Name="مرحلهٔ پایانی: اجرای سرویس و باز کردن درسان‌دسک",Value=outcome.Summary+"\r\nLogPath="+outcome.LogPath+"\r\n"+string.Join("\r\n",allLines.ToArray())});
                // A warning dialog appears only when the outcome needs attention.
                progressLabel.Text=outcome.Summary;if(outcome.NeedsAttention)MilelixDialogs.Notice(this,"اجرای سرویس و باز کردن درسان‌دسک",outcome.Summary,DialogTone.Warning,string.Join("\r\n",allLines.ToArray()),outcome.LogPath);
            }catch(Exception ex){ShowActionError(ex);}
            finally{if(releaseToken&&!IsDisposed){updateInProgress=false;SetUpdateUiEnabled(true);}finishRunning=false;}
        }
    }
}
