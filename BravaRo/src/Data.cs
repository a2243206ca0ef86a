/*
 * Stores small JSON objects as files in a per-user application folder, encrypted with Windows
 * DPAPI for the current user, and offers lenient readers for the dictionaries JavaScriptSerializer
 * produces. Save and Load form the pair the rest of the program uses; Load turns a missing,
 * undecryptable or non-object file into an empty dictionary. PrivateDirectory creates a folder,
 * refuses a reparse point and, outside TestMode, replaces its access list. DeviceId keeps a random
 * identifier stable across runs through the same store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace BravaRo{internal static class Data{internal static bool TestMode;public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=65536};public static string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BravaRo");public static long Now{get{return DateTimeOffset.UtcNow.ToUnixTimeSeconds();}}
/// <summary>
/// Anything that is not a string-keyed dictionary, including null or a deserialized JSON array,
/// becomes a new empty dictionary.
/// </summary>
public static Dictionary<string,object> Obj(object value){return value as Dictionary<string,object>??new Dictionary<string,object>();}
public static string Text(Dictionary<string,object> obj,string key){return obj.ContainsKey(key)?Convert.ToString(obj[key]):"";}
/// <summary>
/// Number parses the text form, so a missing, fractional or non-numeric value gives 0; for example,
/// "abc" fails TryParse and yields 0.
/// </summary>
public static long Number(Dictionary<string,object> obj,string key){long value;return long.TryParse(Text(obj,key),out value)?value:0;}
/// <summary>
/// Only an actual boolean true counts; the string "true" reads as false.
/// </summary>
public static bool Flag(Dictionary<string,object> obj,string key){return obj.ContainsKey(key)&&obj[key] is bool&&(bool)obj[key];}
public static Dictionary<string,object> Child(Dictionary<string,object> obj,string key){return obj.ContainsKey(key)?Obj(obj[key]):Obj(null);}
/// <summary>
/// The reparse-point check runs even in TestMode. SetAccessRuleProtection(true,false) drops
/// inherited rules, leaving full control only for the current user, LocalSystem and Administrators,
/// inherited by subfolders and files.
/// </summary>
public static void PrivateDirectory(string folder){Directory.CreateDirectory(folder);if((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)throw new Exception("Папка приложения перенаправлена. Обратитесь в поддержку.");if(TestMode)return;var security=new DirectorySecurity();security.SetAccessRuleProtection(true,false);foreach(var sid in new SecurityIdentifier[]{WindowsIdentity.GetCurrent().User,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)})security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));Directory.SetAccessControl(folder,security);}
/// <summary>
/// Encrypted bytes go to a ".next" file that is then swapped in with File.Replace, or File.Move
/// when no file exists yet, so a failed write leaves the old file whole. The plain JSON bytes are
/// zeroed in finally.
/// </summary>
public static void Save(string name,object value){PrivateDirectory(Folder);string path=Path.Combine(Folder,name),next=path+".next";if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new Exception("Неверный файл приложения.");byte[] data=Encoding.UTF8.GetBytes(Json.Serialize(value));try{File.WriteAllBytes(next,ProtectedData.Protect(data,null,DataProtectionScope.CurrentUser));if(File.Exists(path))File.Replace(next,path,null);else File.Move(next,path);}finally{Array.Clear(data,0,data.Length);}}
/// <summary>
/// Any failure, from decryption to JSON that is not an object, returns an empty dictionary; the
/// decrypted bytes are zeroed on every path.
/// </summary>
public static Dictionary<string,object> Load(string name){string path=Path.Combine(Folder,name);if(!File.Exists(path))return Obj(null);byte[] plain=null;try{plain=ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser);return Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(plain));}catch{return Obj(null);}finally{if(plain!=null)Array.Clear(plain,0,plain.Length);}}
public static void Delete(string name){string path=Path.Combine(Folder,name);if(File.Exists(path))File.Delete(path);}
/// <summary>
/// An id that is not 32 lowercase hex characters is replaced by a new Guid in "N" format, which has
/// exactly that shape, and saved.
/// </summary>
public static string DeviceId(){Dictionary<string,object> item=Load("device.bin");string id=Text(item,"id");if(!System.Text.RegularExpressions.Regex.IsMatch(id,"^[a-f0-9]{32}$")){id=Guid.NewGuid().ToString("N");Save("device.bin",new{id=id});}return id;}
/// <summary>
/// A file that does not decrypt and one that decrypts to something other than a JSON object both
/// read as empty, and a damaged session reads as signed out.
/// </summary>
public static void Tests(Action<bool> check){Directory.CreateDirectory(Folder);File.WriteAllBytes(Path.Combine(Folder,"session.bin"),new byte[]{1,2,3});check(Load("session.bin").Count==0&&!new Api().ValidSession());
 File.WriteAllBytes(Path.Combine(Folder,"session.bin"),ProtectedData.Protect(Encoding.UTF8.GetBytes("[\"token\""),null,DataProtectionScope.CurrentUser));check(Load("session.bin").Count==0);
 // The second Save finds the file present and goes through File.Replace, and the read must show
 // the newer value.
 Save("round.bin",new{value="first"});Save("round.bin",new{value="second"});check(Text(Load("round.bin"),"value")=="second");Delete("session.bin");Delete("round.bin");}
}}
