/*
 * Runs the ambient background animation of a WPF window and stores a motion preference for it. The
 * constructor looks up named elements, reads a JSON preferences file under Runtime and routes
 * button clicks, keys, visibility, window state, the system animation setting and a two-second
 * timer to Refresh. Refresh picks one stop reason by priority and starts or clears the glow and
 * spark animations only when the running state flips. ApplySettings saves the preference through a
 * temporary file and then calls Refresh, while Dispose detaches handlers and clears each animation
 * the class touches.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
namespace KarmaLauncher;
/// <summary>
/// While the window is visible the timer calls Refresh every two seconds, which is how changes
/// reported by clientPresent get noticed.
/// </summary>
sealed class AmbientScene:IDisposable
{readonly Window window;readonly Func<bool> clientPresent;readonly TranslateTransform artwork;readonly ScaleTransform scale;readonly FrameworkElement glow;readonly FrameworkElement[] sparks;readonly Grid panel;readonly CheckBox checkbox;readonly TextBlock settingsStatus;readonly string preferencesPath;readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromSeconds(2)};
public bool Running{get;private set;}public bool MotionEnabled{get;private set;}=true;public bool WindowsMotionEnabled=>SystemParameters.ClientAreaAnimation;
/// <summary>
/// RenderCapability.Tier keeps the tier in its high word, so shifting right by 16 gives 0, 1 or 2.
/// </summary>
public int RenderTier=>RenderCapability.Tier>>16;public int TargetFps=>12;public double Drift=>artwork.X;public double Zoom=>scale.ScaleX;public double Glow=>glow.Opacity;public double ParticleY=>((TranslateTransform)sparks[0].RenderTransform).Y;
static bool Animated(DependencyObject owner,DependencyProperty property)=>DependencyPropertyHelper.GetValueSource(owner,property).IsAnimated;
/// <summary>
/// True while any glow, spark or artwork property still has an animation applied, so it turns false
/// after Refresh or Dispose has cleared them.
/// </summary>
public bool HasActiveClocks=>artwork.HasAnimatedProperties||scale.HasAnimatedProperties||Animated(glow,UIElement.OpacityProperty)||sparks.Any(spark=>Animated(spark,UIElement.OpacityProperty)||((TranslateTransform)spark.RenderTransform).HasAnimatedProperties);
/// <summary>
/// An empty string means motion is running; the starting value "hidden" agrees with Running being
/// false before the first Refresh.
/// </summary>
public string StopReason{get;private set;}="hidden";
public AmbientScene(Window window,string root,Func<bool> clientPresent){this.window=window;this.clientPresent=clientPresent;
// Each cast throws if a named element is missing or has another type. If reading the preference
// fails, MotionEnabled stays true and only the status text changes.
artwork=(TranslateTransform)window.FindName("ArtworkMotion");scale=(ScaleTransform)window.FindName("ArtworkScale");glow=(FrameworkElement)window.FindName("AmbientGlow");sparks=Enumerable.Range(0,6).Select(i=>(FrameworkElement)window.FindName("Spark"+i)!).ToArray();panel=(Grid)window.FindName("SettingsPanel");checkbox=(CheckBox)window.FindName("BackgroundMotion");settingsStatus=(TextBlock)window.FindName("SettingsStatus");preferencesPath=Path.Combine(root,"Runtime","launcher-settings.json");try{MotionEnabled=ReadPreferences()["backgroundMotion"]?.GetValue<bool>()??true;}catch{settingsStatus.Text="Não foi possível ler a preferência salva. O arquivo foi preservado.";}
((Button)window.FindName("Settings")).Click+=(_,_)=>OpenSettings();((Button)window.FindName("CancelSettings")).Click+=(_,_)=>CloseSettings();((Button)window.FindName("ApplySettings")).Click+=(_,_)=>ApplySettings();KeyboardNavigation.SetTabNavigation(panel,KeyboardNavigationMode.Cycle);window.PreviewKeyDown+=OnKeyDown;timer.Tick+=OnTimer;window.IsVisibleChanged+=OnVisibility;window.StateChanged+=OnState;SystemParameters.StaticPropertyChanged+=OnSystemPreference;window.Closed+=(_,_)=>Dispose();}
/// <summary>
/// A missing file gives a new object with schema 1. Files over 16384 bytes, JSON that is not an
/// object, or a schema that is absent or not 1 all throw.
/// </summary>
JsonObject ReadPreferences(){if(!File.Exists(preferencesPath))return new JsonObject{["schema"]=1};if(new FileInfo(preferencesPath).Length>16384)throw new InvalidDataException("Preference size refused");if(JsonNode.Parse(File.ReadAllText(preferencesPath))is not JsonObject values)throw new InvalidDataException("Preference object required");if(values["schema"]?.GetValue<int>()!=1)throw new InvalidDataException("Preference schema refused");return values;}
/// <summary>
/// The checkbox is reset from MotionEnabled on each open, so an unapplied change is dropped once
/// the panel closes.
/// </summary>
public void OpenSettings(){checkbox.IsChecked=MotionEnabled;panel.Visibility=Visibility.Visible;checkbox.Focus();}public void CloseSettings(){panel.Visibility=Visibility.Collapsed;((Button)window.FindName("Settings")).Focus();}
/// <summary>
/// The current file is re-read so that other keys survive. The JSON is written to a temporary file
/// named after the process and then moved over the target with overwrite. MotionEnabled changes
/// only after the move succeeds, and any exception, including one from an unreadable existing file,
/// keeps the old value.
/// </summary>
void ApplySettings(){try{var values=ReadPreferences();values["backgroundMotion"]=checkbox.IsChecked==true;Directory.CreateDirectory(Path.GetDirectoryName(preferencesPath)!);var temporary=preferencesPath+"."+Environment.ProcessId+".tmp";try{File.WriteAllText(temporary,values.ToJsonString());File.Move(temporary,preferencesPath,true);}finally{File.Delete(temporary);}MotionEnabled=checkbox.IsChecked==true;settingsStatus.Text="Preferência salva neste computador.";Refresh();}catch{settingsStatus.Text="Não foi possível salvar. A preferência anterior foi preservada.";}}
/// <summary>
/// Escape is consumed only while the panel is open; otherwise the key passes on.
/// </summary>
void OnKeyDown(object sender,KeyEventArgs e){if(e.Key==Key.Escape&&panel.Visibility==Visibility.Visible){CloseSettings();e.Handled=true;}}void OnTimer(object? sender,EventArgs e)=>Refresh();
void OnState(object? sender,EventArgs e)=>Refresh();
/// <summary>
/// Refresh touches UI objects, so the call is run through the window's dispatcher.
/// </summary>
void OnSystemPreference(object? sender,PropertyChangedEventArgs e){if(e.PropertyName=="ClientAreaAnimation")window.Dispatcher.Invoke(Refresh);}
void OnVisibility(object sender,DependencyPropertyChangedEventArgs e){if(window.IsVisible)timer.Start();else timer.Stop();Refresh();}
/// <summary>
/// Example: (.25, .65, 6) rises over 6 s and reverses, giving a 12 s cycle capped at 12 fps.
/// </summary>
DoubleAnimation DriftAnimation(double from,double to,double seconds,bool reverse=true){var animation=new DoubleAnimation(from,to,TimeSpan.FromSeconds(seconds)){AutoReverse=reverse,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut}};Timeline.SetDesiredFrameRate(animation,TargetFps);return animation;}
/// <summary>
/// Reasons are checked in order, so clientPresent is called only when the window is visible, not
/// minimized and both motion settings allow it. The early return keeps timer ticks from restarting
/// running animations. Spark i rises from 65 to -125 over 8+1.7·i seconds (spark 5 takes 16.5 s)
/// without reversing, and its opacity runs 0, .9, .4, 0 over the same duration, so it is invisible
/// at the jump back.
/// </summary>
public void Refresh(){StopReason=!window.IsVisible?"hidden":window.WindowState==WindowState.Minimized?"minimized":!MotionEnabled?"preference":!WindowsMotionEnabled?"windows-reduced-motion":clientPresent()?"client-running":"";var enable=StopReason.Length==0;if(enable==Running)return;Running=enable;artwork.BeginAnimation(TranslateTransform.XProperty,null);artwork.BeginAnimation(TranslateTransform.YProperty,null);scale.BeginAnimation(ScaleTransform.ScaleXProperty,null);scale.BeginAnimation(ScaleTransform.ScaleYProperty,null);glow.BeginAnimation(UIElement.OpacityProperty,enable?DriftAnimation(.25,.65,6):null);for(int i=0;i<sparks.Length;i++){var spark=sparks[i];((TranslateTransform)spark.RenderTransform).BeginAnimation(TranslateTransform.YProperty,enable?DriftAnimation(65,-125,8+i*1.7,false):null);DoubleAnimationUsingKeyFrames?fade=null;if(enable){fade=new DoubleAnimationUsingKeyFrames{Duration=TimeSpan.FromSeconds(8+i*1.7),RepeatBehavior=RepeatBehavior.Forever};fade.KeyFrames.Add(new LinearDoubleKeyFrame(0,KeyTime.FromPercent(0)));fade.KeyFrames.Add(new LinearDoubleKeyFrame(.9,KeyTime.FromPercent(.35)));fade.KeyFrames.Add(new LinearDoubleKeyFrame(.4,KeyTime.FromPercent(.7)));fade.KeyFrames.Add(new LinearDoubleKeyFrame(0,KeyTime.FromPercent(1)));Timeline.SetDesiredFrameRate(fade,TargetFps);}spark.BeginAnimation(UIElement.OpacityProperty,fade);}}
/// <summary>
/// Passing null to BeginAnimation removes the animation, so each property goes back to its base
/// value.
/// </summary>
public void Dispose(){timer.Stop();window.IsVisibleChanged-=OnVisibility;window.StateChanged-=OnState;window.PreviewKeyDown-=OnKeyDown;SystemParameters.StaticPropertyChanged-=OnSystemPreference;artwork.BeginAnimation(TranslateTransform.XProperty,null);artwork.BeginAnimation(TranslateTransform.YProperty,null);scale.BeginAnimation(ScaleTransform.ScaleXProperty,null);scale.BeginAnimation(ScaleTransform.ScaleYProperty,null);glow.BeginAnimation(UIElement.OpacityProperty,null);foreach(var spark in sparks){spark.BeginAnimation(UIElement.OpacityProperty,null);((TranslateTransform)spark.RenderTransform).BeginAnimation(TranslateTransform.YProperty,null);}Running=false;}}
