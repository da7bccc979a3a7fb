/*
 * Holds local configuration and installation identity. Settings.Load reads settings.json from the
 * user's local application data folder, or uses defaults, and Validate normalizes the API address.
 * ProtectedConnectionStore keeps one ConnectionState per API origin, encrypted for the current
 * Windows user and guarded by a lock file. StrictQuery parses download query strings and rejects
 * repeated keys.
 */
using System; using System.Collections.Generic; using System.IO; using System.IO.Pipes; using System.Net.Http; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.Json.Serialization; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks;
namespace CalroRo.RevitSelector {
public sealed class Settings {
 public string api_url { get; set; } = "https://revit-api.example/gp/revit/api/v1";
 public string family_cache { get; set; } = "";
 public string connection_mode { get; set; } = "automatic_installation";
 public static string DirectoryPath { get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CalroRo","Revit"); }
 /// <summary>
 /// A file containing only null deserializes to null and is rejected. Validation also runs on
 /// defaults and may rewrite api_url and family_cache.
 /// </summary>
 public static Settings Load(){var path=Path.Combine(DirectoryPath,"settings.json");var s=File.Exists(path)?JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)):new Settings();if(s==null)throw new InvalidOperationException("Ongeldige instellingen.");s.Validate();return s;}
 /// <summary>
 /// A slash is appended before checking, so the address passes with or without one. The path must
 /// then match exactly, and the address is stored back without the trailing slash.
 /// </summary>
 public void Validate(){var u=new Uri(api_url.TrimEnd('/')+"/");if(u.Scheme!="https"||u.UserInfo!=""||u.Query!=""||u.Fragment!=""||u.AbsolutePath!="/gp/revit/api/v1/")throw new InvalidOperationException("Gebruik https://UW-HOST/gp/revit/api/v1 als API-adres.");if(connection_mode!="automatic_installation")throw new InvalidOperationException("Gebruik automatische installatieverbinding.");api_url=u.AbsoluteUri.TrimEnd('/');if(string.IsNullOrWhiteSpace(family_cache))family_cache=Path.Combine(DirectoryPath,"families");}
}
public sealed class ApiException : Exception { public int Status{get;} public int? RetryAfterSeconds{get;} public ApiException(int status,string message,int? retry=null):base(message){Status=status;RetryAfterSeconds=retry;} }
public sealed class ConnectionState {
 public int version { get; set; } = 1;
 public string installation_id { get; set; }
 public string installation_secret { get; set; }
 public string refresh_token { get; set; }
 /// <summary>
 /// 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming it and swapping '+'
 /// and '/' gives the 43-character URL-safe form that Validate requires.
 /// </summary>
 public static ConnectionState Create() => new ConnectionState{installation_id=Guid.NewGuid().ToString("D"),installation_secret=Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+','-').Replace('/','_')};
 public void Validate(){if(version!=1||!Guid.TryParseExact(installation_id,"D",out _)||!Regex.IsMatch(installation_secret??"","^[A-Za-z0-9_-]{43}$")||(refresh_token!=null&&!Regex.IsMatch(refresh_token,"^[A-Za-z0-9_-]{43}$")))throw new InvalidOperationException("De lokale verbinding is beschadigd. Herstel de beveiligde verbindingsgegevens; bestaande selecties worden niet aan een nieuwe identiteit toegewezen.");}
}
/// <summary>
/// Where ApiClient keeps the installation identity and refresh token. Lock holds an exclusive lock
/// across processes until disposed, and throws IOException while another holder has it.
/// </summary>
public interface IConnectionStore { ConnectionState Read(); void Write(ConnectionState state); IDisposable Lock(); }
public sealed class ProtectedConnectionStore : IConnectionStore {
 readonly string file; readonly byte[] entropy;
 /// <summary>
 /// The entropy hashes only the API origin (scheme, host, port). Each origin therefore gets its own
 /// file, and a file cannot be decrypted with another origin's entropy.
 /// </summary>
 public ProtectedConnectionStore(string apiUrl,string directory=null){string origin=new Uri(apiUrl).GetLeftPart(UriPartial.Authority);entropy=SHA256.HashData(Encoding.UTF8.GetBytes("CalroRo.Revit.Installation.v1|"+origin));directory=directory??Path.Combine(Settings.DirectoryPath,"connections");Directory.CreateDirectory(directory);file=Path.Combine(directory,Convert.ToHexString(entropy).ToLowerInvariant()+".bin");}
 /// <summary>
 /// A missing file returns null. Decryption or JSON failures become InvalidOperationException.
 /// </summary>
 public ConnectionState Read(){if(!File.Exists(file))return null;try{var json=ProtectedData.Unprotect(File.ReadAllBytes(file),entropy,DataProtectionScope.CurrentUser);var s=JsonSerializer.Deserialize<ConnectionState>(json);if(s==null)throw new JsonException();s.Validate();return s;}catch(Exception e) when(e is CryptographicException||e is JsonException){throw new InvalidOperationException("De beveiligde verbinding kan niet worden gelezen. Herstel het Windowsprofiel of de oorspronkelijke verbindingsgegevens.",e);}}
 /// <summary>
 /// The temp file is moved over the target, so a partial write never replaces the old file. The
 /// finally block removes the temp file if the move failed.
 /// </summary>
 public void Write(ConnectionState state){state.Validate();var protectedJson=ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state),entropy,DataProtectionScope.CurrentUser);var temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(temp,protectedJson);File.Move(temp,file,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// FileShare.None makes a second open throw IOException until this stream is disposed.
 /// </summary>
 public IDisposable Lock(){return new FileStream(file+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
}
/// <summary>
/// '+' becomes a space before percent-decoding. A pair without '=' maps to an empty string, and a
/// key repeated after decoding throws.
/// </summary>
public static class StrictQuery { public static System.Collections.Generic.Dictionary<string,string> Parse(string query){var result=new System.Collections.Generic.Dictionary<string,string>(StringComparer.Ordinal);foreach(var pair in query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries)){var p=pair.Split('=',2);var key=Uri.UnescapeDataString(p[0].Replace("+"," "));if(!result.TryAdd(key,p.Length==2?Uri.UnescapeDataString(p[1].Replace("+"," ")):""))throw new InvalidOperationException("Dubbele velden in downloadadres.");}return result;} }
}
