/*
 * Persists the last verified Steam account as a small JSON file beside the preferences file.
 * Remember validates an active account, writes it to a uniquely named temp file and swaps that
 * into place. Read accepts the file only if every field passes the same checks and its client path
 * matches the selected client. Storage-type exceptions make Read return null and Remember return
 * false; any other exception propagates.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace SelreRa
{
public sealed class LauncherSteamAccountMemory
{
 public sealed class Entry
 {
  /// <summary>
  /// Read accepts only version 1.
  /// </summary>
  public int Version=1;
  public uint AccountId;
  public string SteamId="";
  public string PersonaName="";
  public string ClientPath="";
  /// <summary>
  /// Round-trip "o" format, which Read parses back exactly.
  /// </summary>
  public string VerifiedUtc="";
 }
 readonly string file;
 public LauncherSteamAccountMemory(string path)
 {
  file=path;
 }
 public static LauncherSteamAccountMemory Default()
 {
  return new LauncherSteamAccountMemory(Path.Combine(Path.GetDirectoryName(Preferences.FilePath),"steam-account.json"));
 }
 public Entry Read(string selectedClient)
 {
  try
  {
   // Files over 4096 bytes are rejected before reading, matching the serializer's length limit.
   if(!File.Exists(file)||new FileInfo(file).Length>4096)return null;
   var serializer=new JavaScriptSerializer{MaxJsonLength=4096};
   var value=serializer.Deserialize<Entry>(File.ReadAllText(file,Encoding.UTF8));
   DateTime verified;
   // Any failed check returns null, never a partly valid entry.
   if(value==null||value.Version!=1||value.AccountId==0||value.SteamId!=LauncherSteamAccount.SteamIdFromAccount(value.AccountId)||string.IsNullOrEmpty(value.ClientPath)||!Path.IsPathRooted(value.ClientPath)||!Steam.IsClientExecutable(value.ClientPath)||!InstallationPath.Same(value.ClientPath,selectedClient)||!DateTime.TryParseExact(value.VerifiedUtc,"o",CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out verified)||value.PersonaName==null||value.PersonaName.Length>64||value.PersonaName.Any(char.IsControl))
    return null;
   return value;
  }
  catch(Exception error)
  {
   if(StorageError(error))return null;
   throw;
  }
 }
 public bool Remember(LauncherSteamAccount account)
 {
  // Applies the same account checks Read applies, so a written entry can be read back for that
  // client.
  if(account==null||!account.Active||account.SteamId!=LauncherSteamAccount.SteamIdFromAccount(account.AccountId)||string.IsNullOrEmpty(account.ClientPath)||!Path.IsPathRooted(account.ClientPath)||!Steam.IsClientExecutable(account.ClientPath))return false;
  // A unique name per call keeps concurrent writers off the same temp file.
  var temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
  try
  {
   // The persona is cleaned as in PersonaFromVdf, so it passes Read's length and control-character
   // checks.
   var entry=new Entry{AccountId=account.AccountId,SteamId=account.SteamId,ClientPath=InstallationPath.Canonical(account.ClientPath),PersonaName=new string((account.PersonaName??"").Where(c=>!char.IsControl(c)).Take(64).ToArray()).Trim(),VerifiedUtc=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)};
   Directory.CreateDirectory(Path.GetDirectoryName(file));
   File.WriteAllText(temp,new JavaScriptSerializer().Serialize(entry),new UTF8Encoding(false));
   // File.Replace needs an existing target, so the first write uses Move.
   if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);
   return true;
  }
  catch(Exception error)
  {
   if(StorageError(error))return false;
   throw;
  }
  finally
  {
   // Removes the temp file if it remains. Delete errors are ignored so they cannot replace the
   // result or exception already decided.
   try{if(File.Exists(temp))File.Delete(temp);}
   catch(IOException){}
   catch(UnauthorizedAccessException){}
  }
 }
 static bool StorageError(Exception error)
 {
  // Exception kinds treated as storage failures instead of being rethrown.
  return error is IOException||error is UnauthorizedAccessException||error is ArgumentException||error is InvalidOperationException||error is System.Security.SecurityException;
 }
}
}
