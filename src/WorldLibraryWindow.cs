/*
 * Shows the user's saved worlds and lets them open, create, duplicate, copy into another canvas
 * shape, or delete one. The window holds no data of its own: every fetch and change goes through
 * delegates passed to the constructor. One busy flag serialises the work. RefreshAsync and
 * RunAsync refuse to start while it is set, and SetBusy flips it together with the list's enabled
 * state and the buttons. After a successful duplicate, reshape or delete the list is fetched
 * again, while a successful open closes the window.
 */
using System; using System.Linq; using System.Threading.Tasks; using Microsoft.UI; using Microsoft.UI.Windowing; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using WinRT.Interop; namespace PribeZa;
internal sealed class WorldLibraryWindow:Window{
 private readonly Func<Task<CloudApiClient.WorldSummary[]>> refresh;private readonly Func<Task>create;private readonly Func<CloudApiClient.WorldSummary,Task>load;private readonly Func<CloudApiClient.WorldSummary,string,WorldCanvasSize?,Task>duplicate;private readonly Func<CloudApiClient.WorldSummary,Task>delete;private readonly Func<bool>hasUnsavedChanges;private readonly Func<CloudApiClient.WorldSummary,Task<string?>>loadThumbnail;
 /// <summary>
 /// The four selection-dependent buttons start disabled and are switched only by UpdateButtons, so
 /// they stay off until a row is selected and nothing is busy.
 /// </summary>
 private readonly ListView list=new(){SelectionMode=ListViewSelectionMode.Single,MinHeight=330};private readonly TextBlock status=UiStyles.Apply(new TextBlock(),TextRole.Caption);private readonly Button loadButton=new(){Content="開く",IsEnabled=false},duplicateButton=new(){Content="複製",IsEnabled=false},reshapeButton=new(){Content="形を変えてコピー",IsEnabled=false},deleteButton=new(){Content="削除",IsEnabled=false};private bool busy;
 /// <summary>
 /// Each async handler catches its own exceptions, because an exception escaping an async event
 /// handler is not returned to any caller. RunAsync returning false means it was refused as busy or
 /// the action failed, so the follow-up refresh and status text are skipped. The delete message
 /// reuses the captured world's name, since that row is gone after the refresh.
 /// </summary>
 public WorldLibraryWindow(Func<Task<CloudApiClient.WorldSummary[]>>refresh,Func<Task>create,Func<CloudApiClient.WorldSummary,Task>load,Func<CloudApiClient.WorldSummary,string,WorldCanvasSize?,Task>duplicate,Func<CloudApiClient.WorldSummary,Task>delete,Func<bool>hasUnsavedChanges,Func<CloudApiClient.WorldSummary,Task<string?>>loadThumbnail){this.refresh=refresh;this.create=create;this.load=load;this.duplicate=duplicate;this.delete=delete;this.hasUnsavedChanges=hasUnsavedChanges;this.loadThumbnail=loadThumbnail;Title="ワールドを選択";list.SelectionChanged+=(_,_)=>UpdateButtons();list.DoubleTapped+=async(_,e)=>{try{if(SelectedWorld()==null)return;e.Handled=true;await OpenSelectedAsync();}catch(Exception ex){AppLog.Error("World","library open failed",ex);Toast.Show("ワールドを開けませんでした: "+ex.Message,ToastLevel.Error,this,4200);}};loadButton.Click+=async(_,_)=>{try{await OpenSelectedAsync();}catch(Exception ex){AppLog.Error("World","library open failed",ex);Toast.Show("ワールドを開けませんでした: "+ex.Message,ToastLevel.Error,this,4200);}};duplicateButton.Click+=async(_,_)=>{try{var world=SelectedWorld();if(world==null)return;var name=await PromptNameAsync("ワールドを複製",world.Name+" のコピー","複製");if(name==null)return;if(!await RunAsync(()=>duplicate(world,name,null),false,"ワールド複製"))return;await RefreshAsync();status.Text="「"+name+"」を複製しました。";}catch(Exception ex){AppLog.Error("World","library duplicate failed",ex);Toast.Show("ワールドを複製できませんでした: "+ex.Message,ToastLevel.Error,this,4200);}};reshapeButton.Click+=async(_,_)=>{try{var world=SelectedWorld();if(world==null)return;var plan=await PromptReshapeAsync(world);if(plan==null)return;var (name,canvas)=plan.Value;if(!await RunAsync(()=>duplicate(world,name,canvas),false,"形を変えてコピー"))return;await RefreshAsync();status.Text=$"「{name}」を{WorldCanvasRules.Label(canvas)}で作りました。";}catch(Exception ex){AppLog.Error("World","library reshape failed",ex);Toast.Show("形を変えてコピーできませんでした: "+ex.Message,ToastLevel.Error,this,4200);}};deleteButton.Click+=async(_,_)=>{try{var world=SelectedWorld();if(world==null)return;var confirm=new ContentDialog{XamlRoot=(Content as FrameworkElement)?.XamlRoot,Title="ワールドを削除しますか？",Content="「"+world.Name+"」を削除します。元に戻せません。",PrimaryButtonText="削除",CloseButtonText="キャンセル",DefaultButton=ContentDialogButton.Close};if(await DialogHost.ShowAsync(confirm)!=ContentDialogResult.Primary)return;if(!await RunAsync(()=>delete(world),false,"ワールド削除"))return;await RefreshAsync();status.Text="「"+world.Name+"」を削除しました。";}catch(Exception ex){AppLog.Error("World","library delete failed",ex);Toast.Show("ワールドを削除できませんでした: "+ex.Message,ToastLevel.Error,this,4200);}};var reload=new Button{Content="更新"};reload.Click+=async(_,_)=>await RefreshAsync();var createButton=new Button{Content="新規作成"};createButton.Click+=async(_,_)=>{if(await RunAsync(this.create,false,"ワールド作成"))status.Text="作成内容を入力してください。";};var root=new Grid{Padding=UiStyles.WindowPadding,RowSpacing=8};root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)});root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.Children.Add(UiStyles.Text("自分のワールド",TextRole.PageTitle));Grid.SetRow(list,1);root.Children.Add(list);var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,Children={loadButton,createButton,duplicateButton,reshapeButton,deleteButton,reload}};Grid.SetRow(buttons,2);root.Children.Add(buttons);Grid.SetRow(status,3);root.Children.Add(status);Content=root;WindowDpi.ResizeDips(AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this))),720,650);WindowGroup.Register(this);}
 /// <summary>
 /// If busy is already set, this returns without fetching. Callers may run it right after RunAsync
 /// because RunAsync's finally block has already cleared the flag. The final status text is passed
 /// back into SetBusy(false, …) so the count or the error message stays visible.
 /// </summary>
 public async Task RefreshAsync(){if(busy)return;SetBusy(true,"サーバーから一覧を取得しています...");try{var worlds=await refresh();list.Items.Clear();foreach(var world in worlds)list.Items.Add(CreateRow(world));status.Text=worlds.Length==0?"保存済みワールドはありません。":$"{worlds.Length} 件";}catch(Exception ex){status.Text="一覧を取得できませんでした: "+ex.Message;WorldErrorLog.ReportException("ワールド一覧",ex);}finally{SetBusy(false,status.Text);}}
 private ListViewItem CreateRow(CloudApiClient.WorldSummary world){
  // Tag holds the world id so LoadThumbnailAsync can check that this Border still belongs to the
  // same world before swapping in the image.
  var preview=new Border{Width=192,Height=108,CornerRadius=UiStyles.ControlCorner,Background=BackgroundBrush(world.BackgroundColor),Child=new Image{Stretch=WorldThumbnailStretch.For(world)},Tag=world.Id};
  // Runs without being awaited, so rows appear at once with only the background colour and fill in
  // their thumbnails later.
  LoadThumbnailAsync(world,preview).Forget("WorldLibraryWindow.LoadThumbnail");
  // If CreatedAt does not parse, the raw string is shown unchanged.
  var when=DateTimeOffset.TryParse(world.CreatedAt,out var createdAt)?createdAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm"):world.CreatedAt;
  var text=new StackPanel{Spacing=8,VerticalAlignment=VerticalAlignment.Center,Children={UiStyles.WithRole(new TextBlock{Text=world.Name,TextWrapping=TextWrapping.Wrap},TextRole.SectionHeader),new TextBlock{Text="作成日: "+when,Foreground=ThemeBrushes.TextSecondary},new TextBlock{Text=$"画像 {world.ObjectCount}点",Foreground=ThemeBrushes.TextSecondary}}};
  var grid=new Grid{ColumnSpacing=16,Padding=new Thickness(8)};grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});grid.ColumnDefinitions.Add(new());grid.Children.Add(preview);Grid.SetColumn(text,1);grid.Children.Add(text);
  // The summary stored in Tag is what SelectedWorld reads back.
  return new ListViewItem{Tag=world,Content=grid,HorizontalContentAlignment=HorizontalAlignment.Stretch};
 }
 /// <summary>
 /// An empty URL or a mismatched Tag leaves the placeholder in place. Any failure, including a
 /// malformed URI, is swallowed, so a row never shows a thumbnail error.
 /// </summary>
 private async Task LoadThumbnailAsync(CloudApiClient.WorldSummary world,Border preview){try{var url=await loadThumbnail(world);if(string.IsNullOrWhiteSpace(url)||!string.Equals(preview.Tag as string,world.Id,StringComparison.Ordinal))return;preview.Child=new Image{Source=new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(url)),Stretch=WorldThumbnailStretch.For(world)};}catch(Exception){}}
 /// <summary>
 /// Only a 9-character "#AARRGGBB" value is accepted. For example, "#FF102030" gives A=0xFF,
 /// R=0x10, G=0x20 and B=0x30. A 7-character "#RRGGBB", null, or non-hex text (which throws and is
 /// caught) all fall back to the fixed dark colour.
 /// </summary>
 private static Microsoft.UI.Xaml.Media.Brush BackgroundBrush(string? color){try{if(color?.Length==9&&color[0]=='#'){var value=Convert.ToUInt32(color[1..],16);return new Microsoft.UI.Xaml.Media.SolidColorBrush(ColorHelper.FromArgb((byte)(value>>24),(byte)(value>>16),(byte)(value>>8),(byte)value));}}catch{}return new Microsoft.UI.Xaml.Media.SolidColorBrush(ColorHelper.FromArgb(255,18,22,32));}
 /// <summary>
 /// Returns null when nothing is selected or the selected item carries no summary.
 /// </summary>
 private CloudApiClient.WorldSummary? SelectedWorld()=>(list.SelectedItem as ListViewItem)?.Tag as CloudApiClient.WorldSummary;
 /// <summary>
 /// The discard confirmation defaults to Cancel. Passing closeAfter=true closes the window only
 /// after load completes without throwing.
 /// </summary>
 private async Task OpenSelectedAsync(){var world=SelectedWorld();if(world==null||busy)return;if(hasUnsavedChanges()){var confirm=new ContentDialog{XamlRoot=(Content as FrameworkElement)?.XamlRoot,Title="未保存の変更を破棄しますか？",Content="現在の変更を破棄して「"+world.Name+"」を開きます。",PrimaryButtonText="開く",CloseButtonText="キャンセル",DefaultButton=ContentDialogButton.Close};if(await DialogHost.ShowAsync(confirm)!=ContentDialogResult.Primary)return;}await RunAsync(()=>load(world),true,"ワールド読込");}
 /// <summary>
 /// Returns true only when the action completes. A busy refusal returns false without changing the
 /// status, and cancellation gets its own message without being logged. Close runs inside the try,
 /// and the finally block still resets busy afterwards.
 /// </summary>
 private async Task<bool> RunAsync(Func<Task>action,bool closeAfter,string operation){if(busy)return false;SetBusy(true,"処理しています...");try{await action();if(closeAfter)Close();return true;}catch(OperationCanceledException){status.Text="操作をキャンセルしました。";return false;}catch(Exception ex){status.Text="処理できませんでした: "+ex.Message;WorldErrorLog.ReportException(operation,ex);return false;}finally{SetBusy(false,status.Text);}}
/// <summary>コピー先のワールド名と、今と違うプリセットの形を聞く。</summary>
 private async Task<(string Name,WorldCanvasSize Canvas)?>PromptReshapeAsync(CloudApiClient.WorldSummary world){
  // A world without a stored width and height is treated as landscape.
  var current=world.CanvasWidth is {}w&&world.CanvasHeight is {}h?new WorldCanvasSize(w,h):WorldCanvasSize.Landscape;
  // The current shape is filtered out, so combo index i corresponds to shapes[i] and the user can
  // only choose a different shape.
  var shapes=WorldCanvasRules.Presets.Where(x=>x.Canvas!=current).ToArray();
  var shapeBox=new ComboBox{HorizontalAlignment=HorizontalAlignment.Stretch};
  foreach(var (_,label) in shapes)shapeBox.Items.Add(label);
  // Maps a preset to a name suffix. Any canvas that is neither Portrait nor Square gets the third
  // suffix.
  string name(int index)=>shapes[index].Canvas==WorldCanvasSize.Portrait?"縦":shapes[index].Canvas==WorldCanvasSize.Square?"正方形":"横";
  shapeBox.SelectedIndex=0;
  var input=new TextBox{Text=world.Name+" ("+name(0)+")",MaxLength=64};
  // Changing the shape rewrites the whole name, which discards anything the user typed.
  shapeBox.SelectionChanged+=(_,_)=>{if(shapeBox.SelectedIndex>=0)input.Text=world.Name+" ("+name(shapeBox.SelectedIndex)+")";};
  input.Loaded+=(_,_)=>{input.Focus(FocusState.Programmatic);input.SelectAll();};
  var dialog=new ContentDialog{XamlRoot=(Content as FrameworkElement)?.XamlRoot,Title="形を変えてコピー",Content=new StackPanel{Spacing=8,Children={UiStyles.Text("「"+world.Name+"」("+WorldCanvasRules.Label(current)+") を元に、別の形のワールドを作ります。元のワールドはそのまま残ります。",TextRole.Caption),shapeBox,input,UiStyles.Text("画像とアイテムは新しい画面に収まるように縮めて真ん中へ寄せます。アバターは入った人から新しい画面の並びに置き直します。",TextRole.Caption)}},PrimaryButtonText="作成",CloseButtonText="キャンセル",DefaultButton=ContentDialogButton.Primary};
  // A closed dialog or an empty selection both return null, which callers treat as a cancel.
  if(await DialogHost.ShowAsync(dialog)!=ContentDialogResult.Primary||shapeBox.SelectedIndex<0)return null;
  // A name that is blank after trimming also returns null, so no copy is made.
  var userName=input.Text.Trim();return userName.Length==0?null:(userName,shapes[shapeBox.SelectedIndex].Canvas);
 }
 /// <summary>
 /// Same contract as PromptReshapeAsync: null for Cancel or a blank name, otherwise the trimmed
 /// text.
 /// </summary>
 private async Task<string?>PromptNameAsync(string title,string initial,string action){var input=new TextBox{Text=initial,MaxLength=64};input.Loaded+=(_,_)=>{input.Focus(FocusState.Programmatic);input.SelectAll();};var dialog=new ContentDialog{XamlRoot=(Content as FrameworkElement)?.XamlRoot,Title=title,Content=input,PrimaryButtonText=action,CloseButtonText="キャンセル",DefaultButton=ContentDialogButton.Primary};if(await DialogHost.ShowAsync(dialog)!=ContentDialogResult.Primary)return null;var name=input.Text.Trim();return name.Length==0?null:name;}
 /// <summary>
 /// The Create and Refresh buttons are not covered here. While busy they stay clickable, but
 /// RunAsync and RefreshAsync refuse the work.
 /// </summary>
 private void UpdateButtons(){var selected=SelectedWorld()!=null;loadButton.IsEnabled=selected&&!busy;duplicateButton.IsEnabled=selected&&!busy;reshapeButton.IsEnabled=selected&&!busy;deleteButton.IsEnabled=selected&&!busy;}
 /// <summary>
 /// Disabling the list as well keeps double-tap opens and selection changes from starting work
 /// during an operation.
 /// </summary>
 private void SetBusy(bool value,string message){busy=value;status.Text=message;list.IsEnabled=!value;UpdateButtons();}
}
