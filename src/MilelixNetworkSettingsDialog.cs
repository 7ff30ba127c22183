/*
 * Shows a password-gated modal form for editing the network-check targets: one grid row per
 * endpoint with an editable address and port, one expected DNS address and four resolver boxes.
 * The constructor rejects a wrong password before building any control, then lays out the form and
 * fills it from the current snapshot. Save commits any open cell edit, rebuilds the options from
 * the defaults with the edited values laid over them, validates them and stores them with the kept
 * password. Reset only refills the fields from the defaults. Cancel closes the form without
 * storing anything.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PrilaVia {
 internal sealed class MilelixNetworkSettingsDialog:Form{
  /// <summary>
  /// The password is kept only so that Save can pass it back to the settings store. The four
  /// resolver boxes map one-to-one onto the Resolvers entries.
  /// </summary>
  readonly DataGridView grid;readonly TextBox expected;readonly TextBox[] resolvers=new TextBox[4];readonly string password;
  internal MilelixNetworkSettingsDialog(string enteredPassword){
   // The check runs before any control exists, so a caller must be ready for this exception
   // instead of an open form.
   if(!MilelixNetworkSettings.PasswordMatches(enteredPassword))throw new UnauthorizedAccessException("رمز تنظیمات نادرست است.");
   password=enteredPassword;
   Text="تنظیم آی\u200cپی\u200cها و پورت\u200cها — "+DiagnosticEngine.CurrentVersion;Font=MilelixTheme.UiFont(9.5f,System.Drawing.FontStyle.Regular);BackColor=MilelixDialogs.Background;ForeColor=MilelixDialogs.Ink;AutoScaleDimensions=new System.Drawing.SizeF(96,96);AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new System.Drawing.Size(820,780);MinimumSize=new System.Drawing.Size(360,300);StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;RightToLeft=RightToLeft.Yes;RightToLeftLayout=false;
   var body=MilelixDialogs.Table(1);body.Padding=new Padding(24);body.RowCount=5;body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   // The five fixed heights are heading, hint, grid, DNS block and buttons. They add up to 728;
   // with 24 of padding on each side that gives 776, close to the 780 client height.
   body.RowStyles.Clear();foreach(int height in new[]{56,58,330,228,56})body.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
   body.Controls.Add(new Label{Text="تنظیم مقصدهای بررسی شبکه",Dock=DockStyle.Fill,Font=MilelixTheme.UiFont(14,System.Drawing.FontStyle.Bold),TextAlign=System.Drawing.ContentAlignment.MiddleLeft,UseCompatibleTextRendering=true},0,0);
   body.Controls.Add(new Label{Text="روی آی\u200cپی یا پورت هر ردیف بزنید و مقدار را تغییر دهید. تنظیمات پس از ذخیره در بررسی بعدی استفاده می\u200cشوند؛ نتیجه\u200cهای قبلی مربوط به مقصدهای قبلی\u200cاند.",Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleLeft,UseCompatibleTextRendering=true},0,1);
   grid=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToOrderColumns=false,RowHeadersVisible=false,AutoGenerateColumns=false,BackgroundColor=System.Drawing.Color.White,BorderStyle=BorderStyle.FixedSingle,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowTemplate={Height=30},SelectionMode=DataGridViewSelectionMode.CellSelect,MultiSelect=false,EditMode=DataGridViewEditMode.EditOnEnter};
   grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Kind",HeaderText="نوع سرور",ReadOnly=true,FillWeight=90,MinimumWidth=86});
   grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Protocol",HeaderText="پروتکل",ReadOnly=true,FillWeight=60,MinimumWidth=58});
   grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Address",HeaderText="آی\u200cپی",FillWeight=150,MinimumWidth=138});
   grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Port",HeaderText="پورت",FillWeight=70,MinimumWidth=70});
   // Indexes 2 and 3 are Address and Port only because of the order in which the columns were
   // added above.
   grid.Columns[2].DefaultCellStyle.Alignment=grid.Columns[3].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;
   foreach(DataGridViewColumn column in grid.Columns)column.SortMode=DataGridViewColumnSortMode.NotSortable;
   body.Controls.Add(grid,0,2);
   // There are six equal rows: the section heading, the expected address and the four resolvers.
   var dnsFields=MilelixDialogs.Table(2);dnsFields.RowCount=6;dnsFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));dnsFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));dnsFields.RowStyles.Clear();for(int dnsRow=0;dnsRow<6;dnsRow++)dnsFields.RowStyles.Add(new RowStyle(SizeType.Percent,16.666666f));
   dnsFields.Controls.Add(new Label{Text="بخش بررسی DNS",Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleLeft},0,0);dnsFields.SetColumnSpan(dnsFields.GetControlFromPosition(0,0),2);
   // The expected address goes in row 1 and resolvers 1 to 4 go in rows 2 to 5, after the heading
   // in row 0.
   expected=Field(dnsFields,"آی\u200cپی دو دامنه درسان",1);for(int i=0;i<4;i++)resolvers[i]=Field(dnsFields,"DNS "+(i+1),i+2);body.Controls.Add(dnsFields,0,3);
   var actions=MilelixDialogs.Table(1);
   var save=MilelixDialogs.Button("ذخیره تنظیمات",true);var reset=MilelixDialogs.Button("بازگشت به پیش\u200cفرض\u200cها",false);var cancel=MilelixDialogs.Button("انصراف",false);
   // EndEdit commits a cell that is still being edited, so ReadFields sees the typed value. Any
   // parse, validation or save error leaves the form open and shows its innermost message.
   save.Click+=delegate{try{grid.EndEdit();var value=ReadFields();MilelixNetworkSettings.Save(value,password);DialogResult=DialogResult.OK;Close();}catch(Exception ex){MilelixDialogs.Notice(this,"تنظیمات ذخیره نشد",ex.GetBaseException().Message,DialogTone.Warning,null,null);}};
   // Nothing is written here. The defaults only become stored settings if Save is pressed
   // afterwards.
   reset.Click+=delegate{LoadFields(MilelixNetworkSettings.Defaults());};
   cancel.Click+=delegate{DialogResult=DialogResult.Cancel;Close();};CancelButton=cancel;body.Controls.Add(actions,0,4);Controls.Add(body);LoadFields(MilelixNetworkSettings.Snapshot());
   // The scale is read back from the padding against its base of 24, with a floor of 1. For
   // example, a padding of 36 gives 1.5.
   new MilelixDialogFrame(this,body,delegate{return Math.Max(1,body.Padding.Left/24f);},delegate(int width,float scale){
    // The label column takes 42% of the inner width, clamped between 94 and 150 scaled units. At
    // scale 1, a width of 300 gives (300-48)*0.42 = 105.84, while a width of 200 gives 63.84 and
    // is raised to 94.
    dnsFields.ColumnStyles[0].Width=Math.Min(150f*scale,Math.Max(94*scale,(width-body.Padding.Horizontal)*.42f));
    body.RowStyles[4].Height=MilelixDialogFrame.Wrap(actions,new[]{save,reset,cancel},new[]{save,reset,cancel},width-body.Padding.Horizontal,scale);
    // The form height is the sum of all row heights plus the vertical padding, rounded up.
    return (int)Math.Ceiling(body.RowStyles.Cast<RowStyle>().Sum(r=>r.Height)+body.Padding.Vertical);});
  }
  /// <summary>
  /// Adds a label in column 0 and a left-to-right, centred box of up to 40 characters in column 1
  /// of the given row, and returns the box.
  /// </summary>
  TextBox Field(TableLayoutPanel panel,string label,int row){panel.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleLeft,UseCompatibleTextRendering=true},0,row);var box=new TextBox{Dock=DockStyle.Fill,RightToLeft=RightToLeft.No,TextAlign=HorizontalAlignment.Center,MaxLength=40,Margin=new Padding(4,5,4,5)};panel.Controls.Add(box,1,row);return box;}
  /// <summary>
  /// Grid rows are added in Endpoints order, and ReadFields relies on that order. Resolvers must
  /// hold at least four entries.
  /// </summary>
  void LoadFields(MilelixNetworkOptions value){grid.Rows.Clear();foreach(var endpoint in value.Endpoints)grid.Rows.Add(endpoint.ServerKind,endpoint.ProtocolLabel,endpoint.Address,endpoint.Port.ToString(CultureInfo.InvariantCulture));expected.Text=value.ExpectedDnsAddress;for(int i=0;i<4;i++)resolvers[i].Text=value.Resolvers[i];}
  /// <summary>
  /// Starts from the defaults, so the kind and protocol come from them. Grid row i supplies only
  /// the address and port of default endpoint i.
  /// </summary>
  MilelixNetworkOptions ReadFields(){var value=MilelixNetworkSettings.Defaults();value.ExpectedDnsAddress=expected.Text;value.Resolvers=resolvers.Select(t=>t.Text).ToArray();
   // On a bad value, focus moves to that row's Address cell and the error is rethrown as an
   // IOException prefixed with the 1-based row number, such as row 3 for index 2.
   for(int i=0;i<value.Endpoints.Count;i++){try{value.Endpoints[i].Address=MilelixNetworkSettings.NormalizeIp(Convert.ToString(grid.Rows[i].Cells["Address"].Value));value.Endpoints[i].Port=MilelixNetworkSettings.ParsePort(Convert.ToString(grid.Rows[i].Cells["Port"].Value));}catch(Exception ex){grid.CurrentCell=grid.Rows[i].Cells["Address"];throw new IOException("ردیف "+(i+1)+": "+ex.Message);}}
   return MilelixNetworkSettings.Validate(value);}
 }
}
