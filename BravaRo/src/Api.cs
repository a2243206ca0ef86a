/*
 * Talks to the account server over HTTP for a signed-in session and keeps that session in the
 * encrypted "session.bin" store. The constructor loads the saved session and keeps it only if
 * ValidSession passes. Login installs a fresh session, Refresh renews the user fields while
 * keeping the token, and Logout ends with an empty session and no file in every case. Request is
 * the shared path for JSON calls: it adds the bearer token, caps the reply at 65536 bytes, refuses
 * redirects and turns error replies into exceptions with user-facing messages. SpeedTest is a
 * separate raw download timed against a fixed 2 MiB size.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Cache;
using System.Diagnostics;
using System.Web.Script.Serialization;
namespace BravaRo{
    internal sealed class Api{public const string Base="https://entry.service-host.example";
        /// <summary>
        /// When Background is true, a 401 reply only throws and leaves Session and the saved file
        /// alone; when it is false, both are cleared before the throw.
        /// </summary>
        public bool Background;public Dictionary<string,object> Session=Data.Obj(null);
        /// <summary>
        /// A token that is expired or malformed makes the in-memory session empty, so it reads as
        /// signed out, but the file itself stays on disk.
        /// </summary>
        public Api(){Session=Data.Load("session.bin");if(!ValidSession())Session=Data.Obj(null);}
        /// <summary>
        /// Valid means a token of exactly 43 URL-safe base64 characters and an expiry, in whole
        /// Unix seconds, later than now; a missing or non-numeric expiry reads as 0 and fails.
        /// </summary>
        public bool ValidSession(){return Regex.IsMatch(Data.Text(Session,"token"),"^[A-Za-z0-9_-]{43}$")&&Data.Number(Session,"token_expires_at")>Data.Now;}
        /// <summary>
        /// The route is appended to "/api/v1/". A body switches GET to POST and is sent as UTF-8
        /// JSON, and with auth true nothing is sent without a valid session.
        /// </summary>
        public Dictionary<string,object> Request(string route,object body=null,bool auth=true){
            var request=(HttpWebRequest)WebRequest.Create(Base+"/api/v1/"+route);
            // Redirects are not followed, so a 3xx reaches the check below and is refused.
            // "vpn/config" gets 95 seconds instead of 15, and the read/write timeout matches.
            request.AllowAutoRedirect=false;request.Timeout=route=="vpn/config"?95000:15000;request.ReadWriteTimeout=request.Timeout;
            request.Method=body==null?"GET":"POST";request.Accept="application/json";
            if(auth){if(!ValidSession())throw new Exception("Войди в аккаунт Енота.");request.Headers[HttpRequestHeader.Authorization]="Bearer "+Data.Text(Session,"token");}
            // The serialized body bytes are zeroed after writing, whether the write succeeds or
            // throws.
            if(body!=null){byte[] payload=Encoding.UTF8.GetBytes(Data.Json.Serialize(body));request.ContentType="application/json; charset=utf-8";request.ContentLength=payload.Length;try{using(var stream=request.GetRequestStream())stream.Write(payload,0,payload.Length);}finally{Array.Clear(payload,0,payload.Length);}}
            // For 4xx and 5xx statuses GetResponse throws, so the response attached to the
            // exception is kept and its body is read below; only a failure with no response at all
            // becomes the "server unavailable" message.
            HttpWebResponse response;try{response=(HttpWebResponse)request.GetResponse();}catch(WebException e){response=e.Response as HttpWebResponse;if(response==null)throw new Exception("Сервер недоступен. Проверь интернет и повтори.");}
            using(response){
                if((int)response.StatusCode>=300&&(int)response.StatusCode<400)throw new Exception("Неожиданное перенаправление сервера.");
                // The size check runs before each 4096-byte write, so a reply fails as soon as it
                // would pass 65536 bytes; for example, a 70000-byte reply fails on the chunk that
                // would push it past 65536.
                using(var stream=response.GetResponseStream())using(var output=new MemoryStream()){var data=new byte[4096];int read;while((read=stream.Read(data,0,data.Length))>0){if(output.Length+read>65536)throw new Exception("Ответ сервера слишком большой.");output.Write(data,0,read);}
                // The body is parsed before the status is examined, so an error page that is not a
                // JSON object surfaces as the parse-failure message.
                Dictionary<string,object> result;try{result=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(output.ToArray()));}catch{throw new Exception("Не удалось прочитать ответ сервера.");}
                    // A 401 becomes SessionRejectedException. Any other status of 400 or above
                    // uses the server's error.message when it is 1 to 399 characters long, and a
                    // generic message otherwise.
                    if((int)response.StatusCode>=400){if(response.StatusCode==HttpStatusCode.Unauthorized){if(!Background){Session=Data.Obj(null);Data.Delete("session.bin");}throw new SessionRejectedException();}string message=Data.Text(Data.Child(result,"error"),"message");throw new Exception(message.Length>0&&message.Length<400?message:"Не удалось выполнить запрос.");}return result;}}
        }
        /// <summary>
        /// Returns megabits per second, timed from before the request so connection setup is
        /// included; for example, 2097152 bytes in 2 seconds gives 2097152*8/2/1000000 ≈ 8.39.
        /// </summary>
        public double SpeedTest(){if(!ValidSession())throw new Exception("Войди в аккаунт.");
            var request=(HttpWebRequest)WebRequest.Create(Base+"/api/v1/vpn/speed-test");
            request.AllowAutoRedirect=false;request.Timeout=15000;request.ReadWriteTimeout=15000;
            request.Headers[HttpRequestHeader.Authorization]="Bearer "+Data.Text(Session,"token");
            // Identity encoding and no caching keep the counted bytes equal to the full payload
            // fetched from the server.
            request.Headers[HttpRequestHeader.AcceptEncoding]="identity";
            request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            var timer=Stopwatch.StartNew();long total=0;
            // Only a WebException is rewritten into the availability message; the exceptions
            // thrown by the checks inside keep their own text.
            try{using(var response=(HttpWebResponse)request.GetResponse()){
                // Status, content type and the declared length are all checked before any byte is
                // read.
                if(response.StatusCode!=HttpStatusCode.OK||response.ContentType!="application/octet-stream"||response.ContentLength!=2097152L)throw new Exception("Неверный ответ теста скорости.");
                using(var stream=response.GetResponseStream()){var buffer=new byte[32768];int read;
                    // Reading stops with an error if more bytes than declared arrive or 15 seconds
                    // pass; a stream that ends early is caught by the size check after the loop.
                    while((read=stream.Read(buffer,0,buffer.Length))>0){total+=read;if(total>2097152L||timer.Elapsed.TotalSeconds>15)throw new Exception("Тест скорости прерван.");}
                }}}catch(WebException){throw new Exception("Тест недоступен. Проверь подписку; повторять можно не чаще двух раз в минуту.");}
            if(total!=2097152L)throw new Exception("Тест завершён не полностью.");
            return total*8/timer.Elapsed.TotalSeconds/1000000;
        }
        /// <summary>
        /// Email is trimmed but the password is sent as typed. The reply replaces the session only
        /// if it has a well-formed token, a future expiry and a non-empty user.id, so a bad reply
        /// leaves the previous session in place.
        /// </summary>
        public void Login(bool register,string email,string password){var session=Request(register?"register":"login",new{email=email.Trim(),password=password},false);if(!Regex.IsMatch(Data.Text(session,"token"),"^[A-Za-z0-9_-]{43}$")||Data.Number(session,"token_expires_at")<=Data.Now||Data.Text(Data.Child(session,"user"),"id")=="")throw new Exception("Неполный ответ сервера.");Session=session;Data.Save("session.bin",Session);}
        /// <summary>
        /// The "me" reply becomes the session, with the current token and expiry copied into it
        /// first, so the renewed user fields are saved alongside credentials that still work.
        /// </summary>
        public void Refresh(){var result=Request("me",null,true);result["token"]=Session["token"];result["token_expires_at"]=Session["token_expires_at"];Session=result;Data.Save("session.bin",Session);}
        /// <summary>
        /// Any failure of the server call is swallowed, and the local sign-out in finally runs in
        /// every case.
        /// </summary>
        public void Logout(){try{if(ValidSession())Request("logout",new{},true);}catch{}finally{Session=Data.Obj(null);Data.Delete("session.bin");}}
        /// <summary>
        /// Against the API stand-in: a token it does not know gets 401, and its stand-in/reply route
        /// answers with a redirect or an oversized body.
        /// </summary>
        public static void Tests(Action<bool> check){var stale=new Dictionary<string,object>{{"token",new string('a',43)},{"token_expires_at",Data.Now+3600}};var api=new Api{Background=true,Session=stale};Data.Save("session.bin",stale);
            // The 43-character token passes ValidSession, so the call reaches the server; in
            // background mode the rejected session stays both in memory and on disk with its two
            // keys.
            check(BravaRo.Tests.Error(()=>api.Request("me"))=="Войди в аккаунт Енота снова."&&api.Session==stale&&Data.Load("session.bin").Count==2);
            // Without background mode the same rejection empties Session and deletes the file,
            // which then loads as empty.
            api.Background=false;check(BravaRo.Tests.Error(()=>api.Request("me"))=="Войди в аккаунт Енота снова."&&api.Session.Count==0&&Data.Load("session.bin").Count==0);
            check(BravaRo.Tests.Error(()=>api.Request("stand-in/reply?size=70000",null,false))=="Ответ сервера слишком большой.");
            check(BravaRo.Tests.Error(()=>api.Request("stand-in/reply?location=https://elsewhere.example/",null,false))=="Неожиданное перенаправление сервера.");}
    }
    /// <summary>
    /// Thrown for a 401 reply: the server no longer accepts the session token.
    /// </summary>
    internal sealed class SessionRejectedException:Exception{public SessionRejectedException():base("Войди в аккаунт Енота снова."){}}
    /// <summary>
    /// Converts Unix seconds to the machine's local time and formats them as
    /// day.month.two-digit-year hours:minutes.
    /// </summary>
    internal static class CalbevanApi{public static string ShortTime(long unix){return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("dd.MM.yy HH:mm");}}
}
