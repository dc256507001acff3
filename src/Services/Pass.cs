/*
 * Gets a signed access ticket from a cloud function, stores it in a JSON file in the data folder,
 * and sends it to every VPN node. It keeps static state per node (the last outcome and a run of
 * failures) along with a refusal reason, which the status line and diagnostics read. Tick drives
 * everything: a 20-second timer, network changes, resume, Probe and Ensure all call it. The _busy
 * flag lets only one Tick run at a time. Tick uses BuildRequest and the stored ticket to decide
 * whether RequestTicket must fetch a new ticket, then calls SendToNode for each node that is due.
 * Changed fires after every state change.
 */
namespace Obronix.AI.Services;

using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

public static class Pass
{
    static string TicketPath=>AppInfo.Data("pass-ticket.json");
    /// <summary>
    /// A function address from settings or from the server is used only if it matches one of these
    /// two HTTPS shapes; anything else falls back to FnBuiltin.
    /// </summary>
    static readonly Regex FnRe=new(@"^https://(?:functions\.yandexcloud\.net/[a-z0-9]{20}|[a-z0-9-]{1,40}\.obronix\.one/[A-Za-z0-9_/-]{0,64})$");
    /// <summary>
    /// A node address must be the fixed host or a dotted IPv4 literal, may carry a port, and must
    /// end in /pass.
    /// </summary>
    static readonly Regex NodeRe=new(@"^https://(?:ai\.obronix\.one|(?:\d{1,3}\.){3}\d{1,3})(?::\d{2,5})?/pass$");
    const string FnBuiltin="https://functions.yandexcloud.net/FUNCTION_ID";
    const string TlsName="ai.obronix.one";
    /// <summary>
    /// If the server asks for more bits than this, the 403 is not attempted and goes to the error
    /// path with backoff.
    /// </summary>
    const int PowMaxBits=28;
    /// <summary>
    /// Counts consecutive failed RequestTicket calls and drives the backoff: 1, 2, 4, 8, then 10
    /// minutes.
    /// </summary>
    static int _fails;
    /// <summary>
    /// Limits payment restores to one per DeniedRetry window, both in RequestTicket's
    /// paid-but-no-payments branch and its refusal branch.
    /// </summary>
    static long _lastRestoreAt;
    public const int FailoverAfter=3;
    /// <summary>
    /// Set to 0 or 1 through Interlocked.Exchange; a Tick that finds it already 1 returns at once
    /// rather than waiting.
    /// </summary>
    static int _busy;
    static Timer? _timer;
    /// <summary>
    /// Unix ms of the last push triggered by Probe; such pushes happen at most once per minute.
    /// </summary>
    static long _lastProbePush;
    static int _probing;
    public static string Denied{get;private set;}="";
    /// <summary>
    /// Holds (Unix ms, HTTP code or 0 for a network failure, reason or error text) from the latest
    /// ticket attempt.
    /// </summary>
    public static (long At,int Code,string? Reason)? LastTicket{get;private set;}
    /// <summary>
    /// Unix ms before which Tick will not ask for a ticket; 0 means no wait.
    /// </summary>
    public static long TicketRetryAt{get;private set;}
    static long Now=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// A ticket with less than this left is renewed even when its refresh time has not come.
    /// </summary>
    static readonly TimeSpan MinLeft=TimeSpan.FromHours(1);
    static readonly TimeSpan DeniedRetry=TimeSpan.FromHours(6);
    /// <summary>
    /// Returns null when the file is missing or unreadable or has no "ticket". A missing gotAt
    /// reads as 0, which makes a refresh due at once.
    /// </summary>
    public static PassTicket? Read()
    {
        var raw=JsonFile.TryRead(TicketPath,out _);
        var t=raw==null?null:JsonFile.Str(raw,"ticket");
        if(t==null)return null;
        return new PassTicket(t,
            JsonFile.Str(raw,"kind")??"?",
            (long)(JsonFile.Num(raw,"until")??0),
            (long)(JsonFile.Num(raw,"refreshAfter")??43200),
            (long)(JsonFile.Num(raw,"gotAt")??0),
            JsonFile.Str(raw,"payKey")??"");
    }
    /// <summary>
    /// Passing null deletes the file. Write errors are logged, not thrown, so callers go on with
    /// their in-memory result.
    /// </summary>
    static void Write(PassTicket? t)
    {
        try
        {
            if(t==null){if(File.Exists(TicketPath))File.Delete(TicketPath);return;}
            JsonFile.Write(TicketPath,new JsonObject{
                ["ticket"]=t.Ticket,["kind"]=t.Kind,["until"]=t.Until,
                ["refreshAfter"]=t.RefreshAfter,["gotAt"]=t.GotAt,["payKey"]=t.PayKey});
        }catch(Exception e){Log.Error("Квитанции: не удалось сохранить pass-ticket.json",e);}
    }
    /// <summary>
    /// Keeps the ticket, so a still-valid one keeps counting as valid in Summary. Setting GotAt to
    /// 0 makes Tick's refresh test true. The retry wait and refusal are cleared so nothing blocks
    /// the next request.
    /// </summary>
    public static void Invalidate(string reason)
    {
        var t=Read();
        if(t!=null)Write(t with {GotAt=0});
        TicketRetryAt=0;Denied="";
        Log.Info("Квитанции: нужна новая ("+reason+")");
        Changed?.Invoke();
    }
    public static event Action? Changed;
    // 3 неудачи подряд – повод уйти на другой узел (Core.FailoverIfNeeded).
    static readonly ConcurrentDictionary<string,int> NodeFailRuns=new();
    /// <summary>
    /// Returns 0 for a node that has never been tried.
    /// </summary>
    public static int FailRun(string nodeId)=>NodeFailRuns.TryGetValue(nodeId,out var n)?n:0;
    /// <summary>
    /// Holds the last result per node id. Its NextAt is when Tick may send to that node again
    /// without being forced.
    /// </summary>
    public static readonly ConcurrentDictionary<string,PassNodeState> NodeStates=new();
    public static string DiagSilent="";
    static string _netKey="";  // адреса интерфейсов – сеть сменилась, квитанция заново
    static string? _machine;
    /// <summary>
    /// The result is cached for the process. The registry MachineGuid is preferred; otherwise a
    /// random GUID is kept in the data folder. It is hashed with a fixed prefix into 64 lowercase
    /// hex characters, and request bodies carry only this hash.
    /// </summary>
    public static string MachineHash()
    {
        if(_machine!=null)return _machine;
        var guid="";
        try{
            using var k=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid=k?.GetValue("MachineGuid") as string??"";
        }catch{}
        // Used when the registry read failed or the value is not 36 GUID-shaped characters.
        if(!Regex.IsMatch(guid,"^[0-9a-fA-F-]{36}$")){
            var path=AppInfo.Data("machine-id.txt");
            try{guid=File.ReadAllText(path).Trim();}catch{guid="";}
            if(!Regex.IsMatch(guid,"^[0-9a-f-]{36}$")){
                guid=Guid.NewGuid().ToString();
                try{File.WriteAllText(path,guid);}catch{}
            }
        }
        // The GUID is lowercased first, so the same GUID gives the same hash whatever its case.
        _machine=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("obronix-ai-pass-v1|"+guid.ToLowerInvariant()))).ToLowerInvariant();
        return _machine;
    }
    /// <summary>
    /// A settings override is used only when it passes FnRe.
    /// </summary>
    static string FnUrl{get{var p=JsonFile.Str(Settings.Snapshot(),"passFn");return p!=null&&FnRe.IsMatch(p)?p:FnBuiltin;}}
    /// <summary>
    /// A per-node override in the passNodes setting, keyed by node id, wins when it passes NodeRe;
    /// otherwise the node's own PassUrl is used.
    /// </summary>
    public static string NodeUrl(AppNode n)
    {
        var s=Settings.Snapshot()["passNodes"] as JsonObject;
        var u=s==null?null:JsonFile.Str(s,n.Id);
        return u!=null&&NodeRe.IsMatch(u)?u:n.PassUrl;
    }
    /// <summary>
    /// Applies addresses sent by the server. An invalid fn, or one equal to the stored value, is
    /// dropped. The nodes map keeps only known node ids with valid URLs, and settings are patched
    /// only when something differs.
    /// </summary>
    public static void UpdateConfig(JsonNode? cfg,string reason)
    {
        if(cfg is not JsonObject o)return;
        var snap=Settings.Snapshot();
        var fn=JsonFile.Str(o,"fn");
        if(fn!=null&&(!FnRe.IsMatch(fn)||fn==JsonFile.Str(snap,"passFn")))fn=null;
        JsonObject? nodes=null;
        if(o["nodes"] is JsonObject m){
            nodes=new JsonObject();
            foreach(var n in Nodes.All){
                var u=JsonFile.Str(m,n.Id);
                if(u!=null&&NodeRe.IsMatch(u))nodes[n.Id]=u;
            }
            // Compares serialized JSON. The map is built in Nodes.All order, so the same content
            // written earlier by this method serializes the same way.
            if(nodes.ToJsonString()==(snap["passNodes"]?.ToJsonString()??"{}"))nodes=null;
        }
        if(fn!=null||nodes!=null){
            Settings.Patch(s=>{
                if(fn!=null)s["passFn"]=fn;
                if(nodes!=null)s["passNodes"]=nodes;
            });
            Log.Info("Квитанции ("+reason+"): адреса с сервера приняты");
        }
    }
    /// <summary>
    /// Chooses the route. With payments, the body holds the client id, the payments and the machine
    /// hash, and PayKey is "p:" plus the payments sorted and joined, so ["b","a"] gives "p:a,b".
    /// Without payments but in an active trial, the body holds the machine hash and an optional
    /// promo, and PayKey is "t" or "t:p&lt;promo&gt;". Otherwise it returns null.
    /// </summary>
    static Request? BuildRequest()
    {
        var pays=License.PassPayments();
        var machine=MachineHash();
        // When no license is applied and a trial is active, listed payments are ignored and the
        // trial route is used.
        if(License.Applied().Count==0&&License.TrialActive())pays=new List<string>();
        if(pays.Count>0){
            var arr=new JsonArray(pays.Select(p=>(JsonNode?)JsonValue.Create(p)).ToArray());
            return new Request(new JsonObject{["client_id"]=License.ClientId(),["payments"]=arr,["machine"]=machine},
                new Dictionary<string,string>(),"p:"+string.Join(",",pays.OrderBy(p=>p,StringComparer.Ordinal)));
        }
        if(License.TrialActive()){
            var promo=License.PromoMark();
            var body=new JsonObject{["machine"]=machine};
            if(promo>0)body["promo"]=promo;
            return new Request(body,new Dictionary<string,string>(),promo>0?$"t:p{promo}":"t");
        }
        return null;
    }
    /// <summary>
    /// Reads the "k" claim from the second dot-separated part of the ticket, decoded as base64url.
    /// Padding is restored first; a 22-character part gets (4-2)%4=2 "=". Any failure returns "?".
    /// </summary>
    static string Kind(string ticket)
    {
        try{
            var b64=ticket.Split('.')[1].Replace('-','+').Replace('_','/');
            b64=b64.PadRight(b64.Length+(4-b64.Length%4)%4,'=');
            var claims=JsonNode.Parse(Convert.FromBase64String(b64)) as JsonObject;
            return (claims==null?null:JsonFile.Str(claims,"k"))??"?";
        }catch{return "?";}
    }
    /// <summary>
    /// Counts nonces upward from 0 and returns the first whose SHA-256 of prefix plus the decimal
    /// nonce starts with bits zero bits. It returns null after 120 s. For bits=20: whole=2 and
    /// mask=0xF0, so bytes 0 and 1 must be zero and the top nibble of byte 2 must be clear.
    /// </summary>
    static string? SolvePow(string prefix,int bits)
    {
        using var cts=new CancellationTokenSource(TimeSpan.FromSeconds(120));
        int whole=bits/8,rest=bits%8;
        // The shift yields an int, and the byte cast keeps its low 8 bits: rest 4 gives 0xFF0,
        // then 0xF0.
        byte mask=rest>0?(byte)(0xFF<<(8-rest)):(byte)0;
        for(long nonce=0;!cts.IsCancellationRequested;nonce++){
            var h=SHA256.HashData(Encoding.UTF8.GetBytes(prefix+nonce.ToString(CultureInfo.InvariantCulture)));
            bool good=true;
            for(int i=0;i<whole;i++)if(h[i]!=0){good=false;break;}
            if(good&&rest>0&&(h[whole]&mask)!=0)good=false;
            if(good)return nonce.ToString(CultureInfo.InvariantCulture);
        }
        return null;
    }
    /// <summary>
    /// Sends the given body, not req.Body, so a proof-of-work copy can reuse the headers. A reply
    /// that is not a JSON object gives null. Network exceptions reach the caller.
    /// </summary>
    static async Task<(int,JsonObject?)> PostFn(Request req,JsonObject body)
    {
        using var msg=new HttpRequestMessage(HttpMethod.Post,FnUrl){Content=new StringContent(body.ToJsonString(),Encoding.UTF8,"application/json")};
        foreach(var h in req.Headers)msg.Headers.TryAddWithoutValidation(h.Key,h.Value);
        using var r=await Net.Direct.SendAsync(msg);
        JsonObject? res=null;
        try{res=JsonNode.Parse(await r.Content.ReadAsStringAsync()) as JsonObject;}catch{}
        return ((int)r.StatusCode,res);
    }
    /// <summary>
    /// The "op" PayKey is only a label; PostFn does not read it.
    /// </summary>
    public static Task<(int,JsonObject?)> CallFn(JsonObject body)=>PostFn(new Request(body,new Dictionary<string,string>(),"op"),body);
    /// <summary>
    /// Returns (status, reason, paid_until in seconds or 0). It never throws: an exception gives
    /// code 0 with the message as the reason.
    /// </summary>
    public static async Task<(int,string?,long)> CheckPaid(string clientId,IReadOnlyList<string> payments)
    {
        try{
            var body=new JsonObject{
                ["client_id"]=clientId,
                ["payments"]=new JsonArray(payments.Select(p=>(JsonNode?)JsonValue.Create(p)).ToArray()),
                ["machine"]=MachineHash()};
            var (code,res)=await PostFn(new Request(body,new Dictionary<string,string>(),"check"),body);
            return (code,res==null?null:JsonFile.Str(res,"reason"),(long)((res==null?null:JsonFile.Num(res,"paid_until"))??0));
        }catch(Exception e){
            Log.Warn("Квитанции: проверка платежей не удалась: "+e.Message);
            return (0,e.Message,0);
        }
    }
    public static async Task<bool> RequestTicket(string reason)
    {
        var req=BuildRequest();
        // A paid license with no payment to send: try a restore at most once per window, then
        // rebuild the request.
        if(req==null&&License.IsPaid()){
            if(Now-_lastRestoreAt>(long)DeniedRetry.TotalMilliseconds){
                _lastRestoreAt=Now;
                Log.Warn("Квитанции ("+reason+"): подписка есть, а номеров платежей нет – ищем платежи в ЮKassa");
                await YooKassa.RestorePaid(true);
                req=BuildRequest();
            }
            // Marks the refusal and waits the full window without touching _fails, so Summary
            // shows a specific message.
            if(req==null){
                Denied="no_local_payment";
                LastTicket=(Now,0,"no_local_payment");
                TicketRetryAt=Now+(long)DeniedRetry.TotalMilliseconds;
                Log.Warn("Квитанции ("+reason+"): не найден ни один платёж этой установки – квитанцию просить не с чем");
                Changed?.Invoke();
                return false;
            }
        }
        if(req==null)return false;
        int status=0;
        try{
            var (code,body)=await PostFn(req,req.Body);
            // The challenge is solved only for a 403 with reason "pow", bits in 1..PowMaxBits and
            // an eight-digit day. Both routes put the machine hash in the body, so the solving
            // prefix can use it.
            if(code==403&&body!=null&&JsonFile.Str(body,"reason")=="pow"
               &&JsonFile.Num(body,"bits") is double bits&&bits>0&&bits<=PowMaxBits){
                var day=JsonFile.Str(body,"day");
                if(day!=null&&Regex.IsMatch(day,@"^\d{8}$")&&JsonFile.Str(req.Body,"machine") is string machine){
                    var t0=Environment.TickCount64;
                    var nonce=await Task.Run(()=>SolvePow($"obronix-trial|{machine}|{day}|",(int)bits));
                    Log.Info($"Квитанции: задача на время ({bits} бит) {(nonce!=null?$"решена за {Environment.TickCount64-t0} мс":"не решена")}");
                    if(nonce==null)throw new Exception("задача на время не решена");
                    // Works on a clone so req.Body never carries the pow object; the second reply
                    // replaces code and body.
                    var withPow=(JsonObject)req.Body.DeepClone();
                    withPow["pow"]=new JsonObject{["day"]=day,["nonce"]=nonce};
                    (code,body)=await PostFn(req,withPow);
                }
            }
            status=code;
            var why=body==null?null:JsonFile.Str(body,"reason");
            LastTicket=(Now,code,why);
            // Success needs HTTP 200, ok true, a ticket string and a numeric until; any weaker
            // reply counts as a failure.
            if(code==200&&body!=null&&JsonFile.Bool(body,"ok")==true
               &&JsonFile.Str(body,"ticket") is string ticket&&JsonFile.Num(body,"until") is double until){
                var kind=Kind(ticket);
                Write(new PassTicket(ticket,kind,(long)until,(long)(JsonFile.Num(body,"refresh_after")??43200),Now,req.PayKey));
                _fails=0;TicketRetryAt=0;Denied="";
                var paid=JsonFile.Num(body,"paid_until");
                // paid_until is in seconds and Now is in ms, hence the *1000. Only a future date
                // updates the license.
                if(paid is double pu&&pu*1000>Now)License.SetPaidUntil(DateTimeOffset.FromUnixTimeSeconds((long)pu).UtcDateTime);
                Log.Info($"Квитанции ({reason}): получена, вид {kind}, до {DateTimeOffset.FromUnixTimeSeconds((long)until):yyyy-MM-ddTHH:mm:ssZ}"
                    +(paid is double p?$", подписка до {DateTimeOffset.FromUnixTimeSeconds((long)p):yyyy-MM-ddTHH:mm:ssZ}":""));
                Changed?.Invoke();
                return true;
            }
            // A final refusal waits the DeniedRetry window and does not count as a failure. For a
            // paid license, a restore that changes PayKey allows one retry at once. The recursion
            // stops because _lastRestoreAt was just set.
            if(code==403&&(why=="expired"||why=="no_payment"||why=="trial_used")){
                Denied=why;
                TicketRetryAt=Now+(long)DeniedRetry.TotalMilliseconds;
                Log.Warn("Квитанции ("+reason+"): отказ — "+why);
                if(License.IsPaid()&&Now-_lastRestoreAt>(long)DeniedRetry.TotalMilliseconds){
                    _lastRestoreAt=Now;
                    var before=req.PayKey;
                    if(await YooKassa.RestorePaid(true)&&BuildRequest()?.PayKey!=before){
                        TicketRetryAt=0;
                        return await RequestTicket("после восстановления платежей");
                    }
                }
                Changed?.Invoke();
                return false;
            }
            // Any other outcome is thrown to the catch below so it shares the backoff.
            throw new Exception($"функция ответила {code}{(why!=null?" "+why:"")}");
        }catch(Exception e){
            _fails++;
            // For example, _fails=1 waits 1 minute, 3 waits 4, and 5 or more wait 10.
            var wait=TimeSpan.FromMinutes(Math.Min(10,Math.Pow(2,_fails-1)));
            TicketRetryAt=Now+(long)wait.TotalMilliseconds;
            // A server reply already stored in LastTicket is kept; only failures before a reply,
            // including an unsolved challenge, overwrite it.
            if(status==0)LastTicket=(Now,0,Net.Tagged(e,e.Message));
            Log.Warn($"Квитанции ({reason}): не получена ({Net.Tagged(e,e.Message)}), повтор через {wait.TotalMinutes} мин");
            Changed?.Invoke();
            return false;
        }
    }
    /// <summary>
    /// One HttpClient per node IP, reused across calls.
    /// </summary>
    static readonly ConcurrentDictionary<string,HttpClient> NodeClients=new();
    static readonly byte[] ProbeRequest=Encoding.ASCII.GetBytes("CONNECT obronix-probe.invalid:443 HTTP/1.1\r\nHost: obronix-probe.invalid:443\r\n\r\n");
    public static string? AgState=>JsonFile.Str(Settings.Snapshot(),"agState");
    /// <summary>
    /// True when no state is stored or the state is "ok".
    /// </summary>
    public static bool AgAllowed=>AgState is null or "ok";
    /// <summary>
    /// Ignores values other than the three known ones. A report from any node but nl2 is ignored
    /// while nl2 has reported within 30 minutes. DNS sync runs only when the allowed flag actually
    /// flips in paid mode.
    /// </summary>
    static void SetAg(string nodeId,string ag)
    {
        if(ag!="ok"&&ag!="paid_only"&&ag!="too_many")return;
        if(nodeId!="nl2"
           &&NodeStates.TryGetValue("nl2",out var n2)&&n2.Ag!=null
           &&Now-n2.At<1800_000)return;
        if(AgState==ag)return;
        var wasAllowed=AgAllowed;
        Settings.Set("agState",ag);
        Log.Info($"Antigravity: узел {nodeId} ответил «{ag}»");
        if(AgAllowed!=wasAllowed&&Core.Mode=="paid"&&Settings.ObronixDns)ObronixDns.Sync("Antigravity: "+ag);
        Changed?.Invoke();
    }
    /// <summary>
    /// Connects to the node's IP, taken from the URL if it is an IP literal and from n.Ip
    /// otherwise. The request URI uses TlsName with the URL's port and path, so the TLS name is
    /// always TlsName.
    /// </summary>
    static async Task SendToNode(AppNode n,PassTicket t,string reason)
    {
        var nodeUrl=NodeUrl(n);
        var m=Regex.Match(nodeUrl,@"^https://([^/:]+)(?::(\d+))?(/.*)$");
        var nodeHost=m.Groups[1].Value;
        var nodePort=m.Groups[2].Success?":"+m.Groups[2].Value:"";
        var nodePath=m.Groups[3].Value;
        var ip=IPAddress.TryParse(nodeHost,out _)?nodeHost:n.Ip;
        var started=Now;
        try{
            using var msg=new HttpRequestMessage(HttpMethod.Post,"https://"+TlsName+nodePort+nodePath);
            msg.Content=new StringContent(new JsonObject{["ticket"]=t.Ticket,["app"]=AppInfo.Version}.ToJsonString(),Encoding.UTF8,"application/json");
            using var r=await NodeClient(ip).SendAsync(msg);
            JsonObject? body=null;
            try{body=JsonNode.Parse(await r.Content.ReadAsStringAsync()) as JsonObject;}catch{}
            int code=(int)r.StatusCode;
            // A 5xx lengthens the node's failure run, and any other HTTP reply, even 403, resets
            // it. Exceptions lengthen it too, in the catch.
            if(code>=500)NodeFailRuns.AddOrUpdate(n.Id,1,(_,v)=>v+1);else NodeFailRuns[n.Id]=0;
            if(code==200&&body!=null&&JsonFile.Bool(body,"ok")==true){
                var ttl=(int)(JsonFile.Num(body,"ttl")??1800);
                // next is clamped to 60..1800 s, so 30 becomes 60 and a missing value becomes 600.
                var next=(int)Math.Min(1800,Math.Max(60,JsonFile.Num(body,"next")??600));
                var ag=JsonFile.Str(body,"ag");
                NodeStates[n.Id]=new(started,true,code,ttl,null,started+next*1000L,ag);
                if(ag!=null)SetAg(n.Id,ag);
            }else{
                var why=body==null?null:JsonFile.Str(body,"reason");
                // A rejected ticket makes the next Tick fetch a new one; the node itself is
                // retried after 60 s.
                if(code==403&&why=="bad_ticket")Invalidate("узел "+n.Id+" не принял квитанцию");
                NodeStates[n.Id]=new(started,false,code,0,why??"код "+code,
                    started+60_000L,null);
                Log.Warn($"Квитанции ({reason}): узел {n.Id} ответил {code} {why}");
            }
        }catch(Exception e){
            NodeStates[n.Id]=new(started,false,0,0,Net.Tagged(e,e.Message),started+60_000,null);
            var run=NodeFailRuns.AddOrUpdate(n.Id,1,(_,v)=>v+1);
            Log.Warn($"Квитанции ({reason}): узел {n.Id} недоступен (неответов подряд: {run}): {Net.Tagged(e,e.Message)}");
        }
    }
    /// <summary>
    /// DNS is skipped: the socket connects straight to the IPv4 address a on the request's port. It
    /// uses no proxy, an 8 s connect timeout and a 10 s overall timeout.
    /// </summary>
    static HttpClient NodeClient(string ip)=>NodeClients.GetOrAdd(ip,a=>new(new SocketsHttpHandler{
            UseProxy=false,
            ConnectTimeout=TimeSpan.FromSeconds(8),
            ConnectCallback=async (ctx,ct)=>{
                var s=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp){NoDelay=true};
                try{await s.ConnectAsync(IPAddress.Parse(a),ctx.DnsEndPoint.Port,ct);
                    return new NetworkStream(s,true);
                }catch{s.Dispose();throw;}
            }}){Timeout=TimeSpan.FromSeconds(10)});

    /// <summary>
    /// Returns the sorted, comma-joined IPv4 addresses of up, non-loopback interfaces, or "" on
    /// error. A different value means the network changed.
    /// </summary>
    static string NetworkKey()
    {
        try{return string.Join(",",NetworkInterface.GetAllNetworkInterfaces()
            .Where(i=>i.OperationalStatus==OperationalStatus.Up&&i.NetworkInterfaceType!=NetworkInterfaceType.Loopback)
            .SelectMany(i=>i.GetIPProperties().UnicastAddresses)
            .Where(a=>a.Address.AddressFamily==AddressFamily.InterNetwork)
            .Select(a=>a.Address.ToString()).OrderBy(x=>x));}
        catch{return"";}
    }

    /// <summary>
    /// Runs only in paid mode unless forced, and only with access. Calls that overlap a running
    /// Tick are dropped, not queued.
    /// </summary>
    public static async Task Tick(string reason,bool force=false)
    {
        if(!force&&Core.Mode!="paid")return;
        if(!License.HasAccess())return;
        if(Interlocked.Exchange(ref _busy,1)==1)return;
        try{
            var key=NetworkKey();
            if(key!=_netKey){
                // The first key seen is only recorded; a later change forces a push to all nodes.
                if(_netKey.Length>0){force=true;reason="смена сети";}
                _netKey=key;
            }
            var t=Read();
            var req=BuildRequest();
            var now=Now;
            // A new ticket is needed when there is none, when the payments changed, when the
            // refresh time passed (GotAt plus RefreshAfter seconds), when under MinLeft remains,
            // or when a paid license has nothing to send.
            bool need=t==null
                ||(req!=null&&t.PayKey!=req.PayKey)
                ||now>=t.GotAt+t.RefreshAfter*1000L
                ||t.Until*1000L-now<MinLeft.TotalMilliseconds
                ||(req==null&&License.IsPaid());
            // A fresh ticket forces sending to every node whatever its NextAt.
            if(need&&now>=TicketRetryAt&&await RequestTicket(reason)){t=Read();force=true;}
            // Returning here skips the failover check below, so failover is weighed only after
            // nodes were contacted.
            if(t==null||t.Until*1000L<=Now){Changed?.Invoke();return;}
            await Task.WhenAll(Nodes.All.Select(n=>{
                NodeStates.TryGetValue(n.Id,out var st);
                if(!force&&st!=null&&Now<st.NextAt)return Task.CompletedTask;
                return SendToNode(n,t,reason);
            }));
            Changed?.Invoke();
        }finally{Interlocked.Exchange(ref _busy,0);}
        // Runs after _busy is cleared.
        if(Core.Mode=="paid"&&FailRun(Nodes.Current.Id)>=FailoverAfter)Core.FailoverIfNeeded();
    }
    /// <summary>
    /// Starts a forced Tick but waits at most 8 s; the Tick keeps running in the background.
    /// </summary>
    public static async Task Ensure(string reason)
    {
        var tick=Tick(reason,true);
        if(await Task.WhenAny(tick,Task.Delay(8000))!=tick)
            Log.Warn("Квитанции ("+reason+"): не успели за 8 с, режим включаем, повтор в фоне");
    }
    /// <summary>
    /// Records the current network key so the first timer Tick does not count as a network change.
    /// Timer Ticks and Probes are not awaited, and an address change forces a Tick 3 s later.
    /// </summary>
    public static void StartLoop()
    {
        _netKey=NetworkKey();
        _timer=new Timer(_=>{_=Tick("по расписанию");_=Probe();},null,TimeSpan.FromSeconds(20),TimeSpan.FromSeconds(20));
        NetworkChange.NetworkAddressChanged+=(_,_)=>Task.Delay(3000).ContinueWith(_=>Tick("смена сети",true));
    }
    /// <summary>
    /// Forces a Tick 5 s after resume.
    /// </summary>
    public static void OnResume()=>Task.Delay(5000).ContinueWith(_=>Tick("после сна",true));
    /// <summary>
    /// Sends a raw CONNECT to the current node and reads up to 16384 bytes or until the connection
    /// closes. Any reply or other error ends the probe. Only a refused connection counts as the
    /// node rejecting this address; it forces a resend at most once per minute.
    /// </summary>
    static async Task Probe()
    {
        if(Core.Mode!="paid"||Interlocked.Exchange(ref _probing,1)==1)return;
        try{
            var t=Read();
            if(t==null||t.Until*1000L<=Now||Now-_lastProbePush<60_000)return;
            var n=Nodes.Current;
            try{
                using var cts=new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var sock=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp){NoDelay=true};
                await sock.ConnectAsync(IPAddress.Parse(n.Ip),8889,cts.Token);
                await sock.SendAsync(ProbeRequest,SocketFlags.None,cts.Token);
                var buf=new byte[2048];
                int got=0,r;
                while(got<16384&&(r=await sock.ReceiveAsync(buf,SocketFlags.None,cts.Token))>0)got+=r;
                return;
            }catch(SocketException e)when(e.SocketErrorCode==SocketError.ConnectionRefused){
            }catch{return;}
            _lastProbePush=Now;
            Log.Info("Квитанции: узел "+n.Id+" не пустил адрес (вероятно, сменился внешний адрес) – отправляю квитанцию заново");
            await Tick("узел не пустил адрес",true);
        }finally{Interlocked.Exchange(ref _probing,0);}
    }
    /// <summary>
    /// Checked in order: no access; a refusal; no valid ticket (a problem if the last attempt was
    /// not 200, pending otherwise); the current node's state. If the current node failed, a working
    /// spare gives "switching", and no spare gives a problem.
    /// </summary>
    public static (Health,string) Summary()
    {
        if(!License.HasAccess())return (Health.Unknown,"");
        var t=Read();
        bool valid=t!=null&&t.Until*1000L>Now;
        var cur=Nodes.Current;
        NodeStates.TryGetValue(cur.Id,out var st);
        if(Denied.Length>0)
            return (Health.Problem,Denied switch{
                "expired"=>"Сервер проверки считает подписку закончившейся.",
                "no_payment"=>"Сервер проверки не нашёл ваш платёж.",
                "no_local_payment"=>"На этом компьютере не найден номер платежа – отправьте отчёт, поможем.",
                "trial_used"=>"Сервер проверки считает пробный период уже использованным.",
                _=>"Сервер проверки отказал: "+Denied});
        if(!valid){
            if(LastTicket is {} last&&last.Code!=200)
                return (Health.Problem,Net.Blocked(last.Reason)
                    ?"Сервер проверки подписки: соединение запрещено на этом компьютере – проверьте брандмауэр и антивирус."
                    :"Нет связи с сервером проверки подписки – повторим через минуту.");
            return (Health.Pending,"Подтверждаем доступ…");
        }
        if(st==null)return (Health.Pending,"Подтверждаем доступ на сервере…");
        if(st.Ok)return (Health.Ok,"Доступ подтверждён.");
        var spare=Nodes.All.FirstOrDefault(n=>n.Id!=cur.Id&&NodeStates.TryGetValue(n.Id,out var s)&&s.Ok);
        var blocked=Net.Blocked(st.Error);
        if(spare==null)
            return (Health.Problem,st.Code==403?"Серверы не приняли подтверждение доступа – отправьте отчёт, разберёмся."
                :blocked?"Серверы: соединение запрещено на этом компьютере – проверьте брандмауэр и антивирус."
                :"Серверы не отвечают – проверьте подключение к интернету или VPN.");
        return (Health.Pending,blocked?"Основной сервер: соединение запрещено на этом компьютере – проверьте брандмауэр и антивирус."
            :"Основной сервер не отвечает – переключаемся на запасной.");
    }
    /// <summary>
    /// Builds a diagnostic snapshot. The ticket string is left out, and only the first 8 characters
    /// of the machine hash are included.
    /// </summary>
    public static JsonObject StateJson()
    {
        var t=Read();
        var nodes=new JsonArray();
        foreach(var n in Nodes.All){
            var o=new JsonObject{["id"]=n.Id,["url"]=NodeUrl(n)};
            if(NodeStates.TryGetValue(n.Id,out var s)){
                o["at"]=s.At;o["ok"]=s.Ok;o["code"]=s.Code;o["ttl"]=s.Ttl;o["error"]=s.Error;o["nextAt"]=s.NextAt;
            }
            nodes.Add(o);
        }
        var res=new JsonObject{["fn"]=FnUrl,["nodes"]=nodes};
        res["ticket"]=t==null?null:new JsonObject{["kind"]=t.Kind,["until"]=t.Until,["gotAt"]=t.GotAt,["refreshAfter"]=t.RefreshAfter};
        res["lastTicket"]=LastTicket is {} last?new JsonObject{["at"]=last.At,["code"]=last.Code,["reason"]=last.Reason}:null;
        res["denied"]=Denied;
        res["retryAt"]=TicketRetryAt;
        res["machine"]=MachineHash()[..8];
        return res;
    }

    /// <summary>
    /// PayKey records which payments or trial a ticket was issued for; Tick compares it with the
    /// stored ticket to spot a change.
    /// </summary>
    sealed record Request(JsonObject Body,Dictionary<string,string> Headers,string PayKey);

    public enum Health{Unknown,Ok,Pending,Problem}
}
