/*
 * Edits application settings in a dialog and can also render itself to an image file. The
 * constructor copies the incoming settings and fills the controls from that copy. Save validates
 * the hotkeys and actor ID, then writes the control values back into Result and closes with
 * DialogResult true. Cancel closes with false.
 */
using System.IO;using System.Text.Json;using System.Windows;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Input;
namespace AionMeter;
public partial class SettingsWindow:Window{
 public MainWindow.Settings Result{get;private set;}
 /// <summary>
 /// The JSON round-trip gives a separate copy, so changes reach Result only when Save succeeds, not
 /// the caller's object.
 /// </summary>
 public SettingsWindow(MainWindow.Settings settings){InitializeComponent();Result=JsonSerializer.Deserialize<MainWindow.Settings>(JsonSerializer.Serialize(settings))!;
  NameBox.Text=Result.CharacterName;IdBox.Text=Result.CharacterId;MyToggle.IsChecked=Result.MyOnly;BossToggle.IsChecked=Result.BossOnly;TopToggle.IsChecked=Result.AlwaysOnTop;DpsToggle.IsChecked=Result.ShowDps;
  // Opacity is stored as a fraction and shown as a percent, e.g. 0.85 becomes 85.
  ToggleKeyBox.Text=Result.ToggleHotkey;ResetKeyBox.Text=Result.ResetHotkey;OpacitySlider.Value=Result.Opacity*100;}
 void DragHeader(object sender,MouseButtonEventArgs e){if(e.ChangedButton==MouseButton.Left)DragMove();}
 void CancelClick(object sender,RoutedEventArgs e){DialogResult=false;}
 /// <summary>
 /// Text that fails to parse, or that parses to something other than a KeyGesture, yields null.
 /// </summary>
 static KeyGesture ParseKey(string text){try{return new KeyGestureConverter().ConvertFromString(text)as KeyGesture;}catch{return null;}}
 void SaveClick(object sender,RoutedEventArgs e){var toggle=ParseKey(ToggleKeyBox.Text);var reset=ParseKey(ResetKeyBox.Text);
  // Both hotkeys must parse and carry at least one modifier, must not use the Windows key, and
  // must not be identical.
  if(toggle==null||reset==null||toggle.Modifiers==ModifierKeys.None||reset.Modifiers==ModifierKeys.None||toggle.Modifiers.HasFlag(ModifierKeys.Windows)||reset.Modifiers.HasFlag(ModifierKeys.Windows)||(toggle.Key==reset.Key&&toggle.Modifiers==reset.Modifiers)){MessageBox.Show(this,"Use two different hotkeys with Ctrl, Alt or Shift, e.g. Ctrl+T and Ctrl+R.","Check hotkeys");return;}
  // A blank ID passes and is stored as empty; otherwise it must parse as an integer above zero.
  if(!string.IsNullOrWhiteSpace(IdBox.Text)&&(!int.TryParse(IdBox.Text,out var id)||id<=0)){MessageBox.Show(this,"Actor ID must be a positive number, or leave it blank for auto-detection.","Check actor ID");return;}
  // Line breaks are removed so the name stays on one line.
  Result.CharacterName=NameBox.Text.Trim().Replace("\n","").Replace("\r","");Result.CharacterId=IdBox.Text.Trim();
  Result.MyOnly=MyToggle.IsChecked==true;Result.BossOnly=BossToggle.IsChecked==true;Result.AlwaysOnTop=TopToggle.IsChecked==true;Result.ShowDps=DpsToggle.IsChecked==true;
  Result.ToggleHotkey=ToggleKeyBox.Text.Trim();Result.ResetHotkey=ResetKeyBox.Text.Trim();Result.Opacity=OpacitySlider.Value/100;DialogResult=true;}
 /// <summary>
 /// The null check covers change events raised while the XAML is still loading, before OpacityValue
 /// exists.
 /// </summary>
 void OpacityChanged(object sender,RoutedPropertyChangedEventArgs<double> e){if(OpacityValue!=null)OpacityValue.Text=$"{e.NewValue:0}%";}
 /// <summary>
 /// UpdateLayout runs first so ActualWidth and ActualHeight are current before the 96-DPI render.
 /// </summary>
 public void SavePreview(string path){UpdateLayout();var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(this);
  var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var stream=File.Create(path);encoder.Save(stream);}
}
