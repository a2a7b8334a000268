/*
 * Reads per-app playtime minutes for the active Steam user from localconfig.vdf. ReadActive finds
 * the Steam path and active user in the registry and opens the file. Parse splits the text into
 * tokens, and ReadNode builds nested case-insensitive dictionaries from them. Parse then walks
 * down to the apps node and collects valid Playtime values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using Microsoft.Win32;

public static class SteamPlaytime {
  public static string Format(long? minutes){
    // For example, 90 minutes becomes "1,5 godz." because pl-PL uses a comma as the decimal
    // separator. Null becomes a dash.
    return minutes==null?"—":((minutes.Value/60.0).ToString("N1",CultureInfo.GetCultureInfo("pl-PL"))+" godz.");
  }
  public static Dictionary<uint,long> ReadActive(){
    string steam=null; uint user=0;
    using(RegistryKey software=Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")){ if(software!=null) steam=software.GetValue("SteamPath") as string; }
    // A missing ActiveUser or a value of 0 means no user is logged in, and an empty result is
    // returned.
    using(RegistryKey process=Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess")){ if(process!=null&&process.GetValue("ActiveUser")!=null) user=(uint)Convert.ToInt64(process.GetValue("ActiveUser")); }
    if(string.IsNullOrEmpty(steam)||user==0) return new Dictionary<uint,long>();
    string path=Path.Combine(steam,"userdata",user.ToString(CultureInfo.InvariantCulture),"config","localconfig.vdf");
    if(!File.Exists(path)) return new Dictionary<uint,long>();
    // Sharing ReadWrite and Delete lets the open succeed while Steam holds the file.
    using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))
    using(StreamReader reader=new StreamReader(stream)) return Parse(reader.ReadToEnd());
  }
  public static Dictionary<uint,long> Parse(string text){
    List<string> tokens=new List<string>();
    // Matches line comments, quoted strings (group 1 keeps the inner text with escapes as written)
    // or single braces. Whitespace and any other text fall between matches and are dropped.
    foreach(Match token in Regex.Matches(text,@"//[^\r\n]*|""((?:\\.|[^""\\])*)""|[{}]")){
      if(token.Value.StartsWith("//")) continue;
      tokens.Add(token.Groups[1].Success?token.Groups[1].Value:token.Value);
    }
    int index=0; object rootValue=ReadNode(tokens,ref index,false);
    Dictionary<string,object> node=rootValue as Dictionary<string,object>;
    string[] path={"UserLocalConfigStore","Software","Valve","Steam","apps"};
    // Any missing or non-dictionary step returns an empty map instead of throwing.
    foreach(string name in path){ object child; if(node==null||!node.TryGetValue(name,out child)||!(child is Dictionary<string,object>)) return new Dictionary<uint,long>(); node=(Dictionary<string,object>)child; }
    Dictionary<uint,long> result=new Dictionary<uint,long>();
    foreach(KeyValuePair<string,object> app in node){
      Dictionary<string,object> values=app.Value as Dictionary<string,object>; uint id; object playtime; long minutes;
      // Keeps only uint keys that have a non-negative integer Playtime string. For example, "730"
      // with Playtime "125" gives 730 → 125.
      if(uint.TryParse(app.Key,out id) && values!=null && values.TryGetValue("Playtime",out playtime) && playtime is string && long.TryParse((string)playtime,NumberStyles.Integer,CultureInfo.InvariantCulture,out minutes) && minutes>=0) result[id]=minutes;
    }
    return result;
  }
  /// <summary>
  /// Reads key/value pairs, and a value of "{" starts a recursive block. A repeated key overwrites
  /// the earlier one. Top-level input must end with the tokens, and a nested block must end with
  /// "}".
  /// </summary>
  private static Dictionary<string,object> ReadNode(List<string> tokens,ref int index,bool nested){
    Dictionary<string,object> result=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);
    while(index<tokens.Count){ string key=tokens[index++]; if(key=="}") { if(!nested) throw new FormatException("Nieprawidłowy plik Steam."); return result; }
      // A key may not be "{" and must be followed by a value.
      if(key=="{"||index>=tokens.Count) throw new FormatException("Niepełny plik Steam.");
      string value=tokens[index++]; if(value=="}") throw new FormatException("Niepełny wpis Steam.");
      result[key]= value=="{" ? ReadNode(tokens,ref index,true) : (object)value;
    }
    if(nested) throw new FormatException("Niepełny plik Steam.");
    return result;
  }
}
