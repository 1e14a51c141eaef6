/*
 * Fetches a JSON changelog from the host that serves the update manifest, with a size cap, and
 * checks every entry. Address builds the URL, and Load downloads it, decodes strict UTF-8,
 * deserializes it and passes the result to Validate. Validate throws on any bad field and fills in
 * defaults. A 404 or 403 yields an empty list rather than an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DaldaRia {
internal static class ChangelogFeed {
 const int MaximumBytes=256*1024,MaximumEntries=50,MaximumItems=20;
 /// <summary>
 /// Keeps only the scheme, host and port of the manifest URL, and plain HTTP is accepted only in
 /// test mode for 127.0.0.1.
 /// </summary>
 public static Uri Address(string manifestUrl,bool test){var source=new Uri(manifestUrl);if(source.Scheme!="https"&&(!test||source.Scheme!="http"||source.Host!="127.0.0.1"))throw new IOException("O changelog deve usar HTTPS.");return new Uri(source.GetLeftPart(UriPartial.Authority)+"/channels/changelog.json");}
 public static async Task<List<ChangelogEntry>> Load(Uri address,CancellationToken cancellation){
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  // With redirects off, the response must come from this exact address, and with decompression
  // off, the cap counts bytes as sent.
  using(var handler=new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None})
  using(var client=new HttpClient(handler)){client.Timeout=TimeSpan.FromSeconds(20);client.DefaultRequestHeaders.Add("User-Agent","DaldaRia/1");using(var response=await client.GetAsync(address,HttpCompletionOption.ResponseHeadersRead,cancellation)){
   if(response.StatusCode==HttpStatusCode.NotFound||response.StatusCode==HttpStatusCode.Forbidden)return new List<ChangelogEntry>();
   if(response.StatusCode!=HttpStatusCode.OK)throw new IOException("Changelog indisponível ("+(int)response.StatusCode+").");
   // A body one byte over 256 KB throws, and invalid UTF-8 throws rather than being replaced.
   using(var input=await response.Content.ReadAsStreamAsync()) using(var output=new MemoryStream()){var data=new byte[16384];int read;while((read=await input.ReadAsync(data,0,data.Length,cancellation))>0){if(output.Length+read>MaximumBytes)throw new IOException("Changelog muito grande.");output.Write(data,0,read);}var text=new System.Text.UTF8Encoding(false,true).GetString(output.ToArray());return Validate(new JavaScriptSerializer().Deserialize<ChangelogFile>(text));}
  }}
 }
 /// <summary>
 /// Rejects character codes 0–31 and 127–159.
 /// </summary>
 static bool ValidText(string value,int maximum){if(string.IsNullOrWhiteSpace(value)||value.Length>maximum)return false;foreach(var c in value)if(c<32||(c>=127&&c<160))return false;return true;}
 static List<ChangelogEntry> Validate(ChangelogFile file){
  if(file==null||file.schema!=1||file.entries==null||file.entries.Count>MaximumEntries)throw new IOException("Changelog inválido.");
  DateTime parsed;
  foreach(var entry in file.entries){
   // A month of 13 passes the regex but fails TryParseExact, and tags may hold only uppercase
   // letters and inner spaces.
   if(entry==null||!Regex.IsMatch(entry.date??"","^[0-9]{4}-[0-9]{2}-[0-9]{2}$")||!DateTime.TryParseExact(entry.date,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out parsed)||!ValidText(entry.title,80)||entry.items!=null&&(entry.items.Count>MaximumItems||!entry.items.All(item=>ValidText(item,300)))||entry.tag!=null&&(entry.tag.Length<2||entry.tag.Length>14||entry.tag.Trim()!=entry.tag||!entry.tag.All(c=>c==' '||char.IsUpper(c))))throw new IOException("Changelog inválido.");
   if(entry.tag==null)entry.tag="UPDATE";if(entry.items==null)entry.items=new List<string>();
  }
  // Fixed-width dates make ordinal order chronological, with the newest first.
  return file.entries.OrderByDescending(entry=>entry.date,StringComparer.Ordinal).ToList();
 }
}
}
