/*
 * Wraps HTTP calls to a ShowServer, fetching a bearer token on demand and joining WebRTC sessions
 * either as a publisher or as a previewer of a chosen source. Authenticate fills the token by
 * redeeming a cloud code or by a LAN username/password login, and Send calls it before every
 * authenticated request. Cloud calls are routed through a proxy prefix. Join's responses feed
 * Candidates, which extracts ordered websocket URLs. The shared Settings object is mutated: the
 * token, the cleared code and the source identity are written back to it. The emit callback
 * reports credentials and source lists as JSON packets.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
namespace MelviLia;
sealed class CredentialException:Exception{public CredentialException():base("Authentication required; supply a new token or cloud code"){}}
sealed class ShowServerApi:IDisposable
{
 readonly Settings config; readonly HttpClient http; readonly Action<Packet> emit;
 public ShowServerApi(Settings settings,Action<Packet> output,HttpMessageHandler?handler=null)
 {config=settings;emit=output;var u=new Uri(settings.BaseUrl.TrimEnd('/')+"/");if(u.Scheme is not("http" or "https")||(settings.Cloud&&u.Scheme!="https")||!string.IsNullOrEmpty(u.UserInfo))throw new ArgumentException("Cloud requires HTTPS; LAN requires HTTP(S), without URL credentials");http=handler==null?new(new HttpClientHandler{AllowAutoRedirect=false}):new(handler);http.BaseAddress=u;http.Timeout=TimeSpan.FromSeconds(15);}
 public async Task Authenticate(CancellationToken ct=default)
 {
  // An existing token returns early; Send clears it only on a 401 or 403.
  if(!string.IsNullOrEmpty(config.Token))return;
  // The cloud code is used once: it is blanked after redemption, and the new token is emitted as a
  // credential packet.
  if(config.Cloud){if(string.IsNullOrEmpty(config.Code))throw new CredentialException();var doc=await Send("POST","api/v1/mobile/redeem",new{code=config.Code,deviceName="MelviLia"},ct,false);config.Token=Text(doc,"sessionToken");config.Code="";emit(Packet.Json(new{type="credential",token=config.Token}));}
  else{if(string.IsNullOrEmpty(config.Username)||string.IsNullOrEmpty(config.Password))throw new CredentialException();var doc=await Send("POST","api/v1/auth/login",new{config.Username,config.Password},ct,false);config.Token=Text(doc,"token");}
  if(config.Token.Length==0)throw new CredentialException();
 }
 public async Task<JsonNode> Send(string method,string path,object?body=null,CancellationToken ct=default,bool authenticated=true)
 {
  // Login requests pass authenticated=false, which stops Authenticate from recursing and skips the
  // proxy prefix.
  if(authenticated)await Authenticate(ct);string prefix=authenticated&&config.Cloud?"api/v1/mobile/proxy/":"";
  using var request=new HttpRequestMessage(new(method),prefix+path.TrimStart('/'));
  if(authenticated)request.Headers.Authorization=new("Bearer",config.Token);
  if(body!=null)request.Content=JsonContent.Create(body,options:Wire.Json);
  using var response=await http.SendAsync(request,ct);
  // On LAN with a password, the token is refreshed at once but this request still throws, leaving
  // the retry to the caller. Otherwise new credentials are required.
  if(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden){config.Token="";if(!config.Cloud&&config.Password.Length>0&&authenticated){await Authenticate(ct);throw new HttpRequestException("LAN session refreshed");}throw new CredentialException();}
  if(!response.IsSuccessStatusCode)throw new HttpRequestException($"ShowServer HTTP {(int)response.StatusCode}");
  // DELETE responses are not parsed, so an empty body is accepted.
  if(method=="DELETE")return new JsonObject();
  return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))??throw new InvalidDataException("Empty ShowServer response");
 }
 public async Task<JsonNode> Join(bool publish,CancellationToken ct)
 {
  if(publish)return await Send("POST","api/v1/webrtc/sessions",new{displayName=config.DisplayName,identity=config.Identity,clientName="MelviLia",alpha=config.Alpha,startNdiOutput=config.AutoNdi},ct);
  // Sources are emitted before selection, so the list is still reported when SourceId is missing.
  var sources=await Send("GET","api/v1/webrtc/sources",null,ct);emit(Packet.Json(new{type="sources",sources}));
  var selected=sources.AsArray().FirstOrDefault(s=>Text(s,"id")==config.SourceId)??throw new InvalidOperationException("Selected ShowServer source is unavailable");
  config.SourceIdentity=Text(selected,"identity");
  // Both spellings of the server id key are tried, and the first non-blank value wins.
  return await Send("POST","api/v1/webrtc/preview",new{webRtcServerId=Text(selected,"webRtcServerId","webrtcServerId"),roomName=Text(selected,"roomName"),previewClientIdentity="preview:unreal-"+Guid.NewGuid().ToString("N")},ct);
 }
 /// <summary>
 /// Returns the first non-blank string found among the keys, or an empty string if none is found.
 /// </summary>
 public static string Text(JsonNode node,params string[] keys)=>keys.Select(k=>node[k]?.GetValue<string>()).FirstOrDefault(v=>!string.IsNullOrWhiteSpace(v))?? "";
 public static string[] Candidates(JsonNode join,bool cloud)
 {
  var direct=(join["directRtcUrls"] as JsonArray)?.Select(n=>n?.GetValue<string>()??"")??Array.Empty<string>();string[] advertised=[Text(join,"rtcUrlRelay"),Text(join,"rtcUrl")];
  // Cloud puts the relay URL and rtcUrl before the direct URLs, while LAN puts direct URLs first.
  // Only absolute ws/wss URLs are kept, and each duplicate keeps its first position.
  return (cloud?advertised.Concat(direct):direct.Concat(advertised)).Where(u=>Uri.TryCreate(u,UriKind.Absolute,out var parsed)&&parsed.Scheme is "ws" or "wss").Distinct(StringComparer.Ordinal).ToArray();
 }
 public void Dispose()=>http.Dispose();
}
