/*
 * Drives the cloud farm, the Steam QR login window and the license checks, all started from UI
 * event handlers. The cloudRequestPending and licenseChecking flags stop overlapping requests of
 * each kind, and closing stops UI writes after an await. A successful activation stores the token,
 * accepts the license and then refreshes the cloud state. InitializeAsync shows the gate, starts
 * the timer and then runs the first status check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using DiscordRPC;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
public partial class Fennorio{
 /// <summary>
 /// Toggles the farm. Starting sends every enabled game with its hour goal, where a null goal is
 /// sent as 0.0. Stopping sends an empty object.
 /// </summary>
 private async Task SetCloudRunning(){
  if(!LicenseValid){Notice("Aktywuj licencję FennoRio Pro.",true);return;}
  if(cloudHttp==null||cloudRequestPending||!cloudFresh)return;
  List<Game> configured=games.Where(g=>g.Enabled).ToList();
  bool starting=!cloudRunning;
  // A running farm can always be stopped. Starting needs a Steam connection, 1 to 32 enabled
  // games, and parsed GoalHours on every game with goal text. For example, goal text "abc" with
  // null GoalHours blocks the start.
  bool configurationMatches=cloudRunning||(cloudConnected&&configured.Count>0&&configured.Count<=32&&!configured.Any(g=>!string.IsNullOrWhiteSpace(g.GoalText)&&!g.GoalHours.HasValue));
  if(!configurationMatches){Notice("Połącz Steam, zaznacz od 1 do 32 gier i sprawdź cele godzinowe.",true);return;}
  // The flag is set before the await, so repeated clicks return early at the earlier guard until
  // the finally block clears it.
  cloudRequestPending=true;Update();
  try{
   cloudSnapshot=await CloudRequest(cloudRunning?"stop":"start",starting?(object)new{games=configured.Select(g=>new{id=g.Id,name=g.Name,hours=g.GoalHours==null?0.0:g.GoalHours.Value}).ToArray()}:(object)new{});
   // After the window starts closing, the snapshot is kept but nothing is applied to the UI.
   if(!closing){cloudFresh=true;ApplyCloudSnapshot(true);Notice(cloudRunning?"Farma działa na VPS także po wyłączeniu komputera.":"Farma na VPS zatrzymana.",true);}
  }catch(Exception error){Notice(error.Message,true);}finally{cloudRequestPending=false;if(!closing)Update();}
 }

 private async Task BeginCloudLogin(){
  // Only one login window exists at a time, and a second call brings it to the front.
  if(cloudLoginWindow!=null){cloudLoginWindow.Activate();return;}
  if(cloudRequestPending)return;
  cloudLoginWindow=new Window();cloudLoginWindow.Owner=window;cloudLoginWindow.Title="FennoRio · Połącz Steam";cloudLoginWindow.Width=400;cloudLoginWindow.Height=460;cloudLoginWindow.ResizeMode=ResizeMode.NoResize;cloudLoginWindow.WindowStartupLocation=WindowStartupLocation.CenterOwner;cloudLoginWindow.Background=new SolidColorBrush(Color.FromRgb(17,20,33));cloudLoginWindow.Foreground=Brushes.White;
  StackPanel panel=new StackPanel();panel.Margin=new Thickness(24);panel.Children.Add(new TextBlock{Text="Zaloguj się na Steam",FontSize=23,FontWeight=FontWeights.SemiBold});
  cloudLoginStatus=new TextBlock{Text="Przygotowywanie kodu QR…",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,14)};
  cloudQrImage=new Image{Width=280,Height=280};
  panel.Children.Add(cloudLoginStatus);panel.Children.Add(cloudQrImage);
  // Clearing these references on close lets the next call build a new window, and the error path
  // skips the status text once it is null.
  cloudLoginWindow.Content=panel;cloudLoginWindow.Closed+=delegate{cloudLoginWindow=null;cloudQrImage=null;cloudLoginStatus=null;displayedQr=null;};
  cloudLoginWindow.Show();cloudRequestPending=true;
  try{
   // The login response is discarded. RefreshCloud runs afterwards, whether the request succeeded
   // or failed.
   await CloudRequest("login",new{});
  }catch(Exception error){if(cloudLoginStatus!=null)cloudLoginStatus.Text=error.Message;}finally{cloudRequestPending=false;}
  await RefreshCloud();
 }

 private async void ActivateLicenseButton(object s,RoutedEventArgs e){await ActivateLicense();}
 private async void CheckLicenseButton(object s,RoutedEventArgs e){await CheckLicense();}
 private async void CheckLicenseGate(object s,EventArgs e){await CheckLicense();}
 private async void InitializeAsync(object s,RoutedEventArgs e){
  UpdateLicenseGate();
  licenseTimer.Start();
  await CheckLicense();
 }

 private async Task ActivateLicense(){
  if(licenseChecking||String.IsNullOrWhiteSpace(licenseInput.Text))return;
  licenseChecking=true;licenseActivate.IsEnabled=false;
  try{
   // The current token, which may be empty, is sent with the trimmed code.
   Dictionary<string,object> response=await licenseApi.Request("license/activate",new{device=licenseDevice,token=licenseToken,code=licenseInput.Text.Trim()},null);
   licenseToken=(string)response["token"];
   // The returned token is written to license.dat, encrypted with DPAPI in CurrentUser scope.
   Directory.CreateDirectory(data);File.WriteAllBytes(Path.Combine(data,"license.dat"),ProtectedData.Protect(Encoding.UTF8.GetBytes(licenseToken),null,DataProtectionScope.CurrentUser));
   AcceptLicense(response);licenseRenewing=false;licenseInput.Clear();await RefreshCloud();
  }catch(Exception error){licenseMessage.Text=error is InvalidOperationException?error.Message:"Nie udało się aktywować licencji. Sprawdź połączenie z internetem i spróbuj ponownie.";}
  finally{licenseChecking=false;licenseActivate.IsEnabled=true;UpdateLicenseGate();}
 }

 private async Task CheckLicense(){
  if(licenseApi==null||licenseChecking||closing)return;
  licenseChecking=true;
  try{
   // With no stored token, no request is sent, but the finally block still resets licenseChecking
   // and updates the gate.
   if(licenseToken.Length==0){licenseMessage.Text="Wpisz swój kod. Okres ważności rozpocznie się w momencie pierwszej aktywacji.";return;}
   // An InvalidOperationException marks the license unverified. Other failures, such as network
   // errors, leave licenseVerified unchanged.
   Dictionary<string,object> response=await licenseApi.Request("license/status",null,LicenseHeaders());
   if(!closing)AcceptLicense(response);
  }catch(Exception error){if(error is InvalidOperationException)licenseVerified=false;if(!closing)licenseMessage.Text=error is InvalidOperationException?error.Message:"Połącz się z internetem, aby potwierdzić licencję.";}
  finally{licenseChecking=false;if(!closing)UpdateLicenseGate();}
 }
}
