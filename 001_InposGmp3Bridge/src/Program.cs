/*
 * Runs a local HTTP bridge that turns JSON requests from a till into sales, X/Z reports and
 * section lookups on a fiscal register, using the Inpos library and three direct inposext.dll
 * calls. Main loads settings, connects, prepares the register, then hands each HTTP request to the
 * thread pool. Serve routes by path and holds the Gate lock around sale, report and section work.
 * KeepAlive takes Gate only when it is free, so it can probe and reconnect. RunSale opens a sale,
 * adds items (with a possible second pass), adds payments, ends the sale, then polls screen state
 * and the slip counter to decide whether a receipt printed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Inpos;

namespace InposGmp3Bridge
{
    static class Program
    {
        /// <summary>
        /// Upper-cased and trimmed when loaded. It is passed to both Initialize and SetActiveDevice
        /// and echoed by /health; an empty value only produces a warning.
        /// </summary>
        static string _sicil = "";       // cihaz sicil no
        /// <summary>
        /// Passed to InposExt.Initialize together with _sicil and _listenPort; it can come from
        /// config.json or from --ip.
        /// </summary>
        static string _listenIp = "0.0.0.0";
        static ushort _listenPort = 59000;
        static int _httpPort = 5959;
        /// <summary>
        /// Passed to the state, sale, section and slip calls; Initialize takes its own fixed 5000
        /// instead.
        /// </summary>
        static uint _timeout = 700;      // TimPOS cevap zaman aşımı (ms)

        /// <summary>
        /// Serialises all talk with the register: request handlers take it with lock, while
        /// KeepAlive only uses TryEnter and skips a round when it is busy.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// The limit is raised so large request bodies are not rejected by the serializer's default
        /// maximum length.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Set only by KeepAlive around its own Connect call, so repeated failed reconnects do not
        /// log an Initialize line every round; successful ones still log.
        /// </summary>
        static bool _quiet;
        /// <summary>
        /// True while KeepAlive sees the link as lost. It shortens the poll from 20 s to 10 s and
        /// keeps the loss message to one log line per outage.
        /// </summary>
        static bool _kaDown;
        /// <summary>
        /// Connect reads this to call CloseAll before every Initialize after the first one.
        /// </summary>
        static bool _tried; // Initialize daha önce denendi mi

        // --- INPOSEXT düşük seviye satış API'si -------------
        const int ItemSize = 128;
        /// <summary>
        /// Offsets inside the 128-byte item block shared by NativeAddSaleItem and LoadSections: the
        /// name starts at 24 with 97 bytes of room, the section byte sits at 121 and the unit int
        /// at 124. Price and quantity sit at 0 and 8.
        /// </summary>
        const int OffName = 24;
        const int NameLen = 97;
        const int OffSection = 121;
        const int OffUnit = 124;
        /// <summary>
        /// The three native entries use cdecl and take either a 128-byte item buffer or a ref
        /// value; callers cast the int result to InposExtError.
        /// </summary>
        [DllImport("inposext.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_add_sale_item(uint timeout, byte[] item, ref InposEcrSaleTotals totals);
        /// <summary>
        /// The caller puts the section number at OffSection, and the name, price and unit are read
        /// back out of the same buffer.
        /// </summary>
        [DllImport("inposext.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_section_data(uint timeout, byte[] item);
        /// <summary>
        /// Read by SlipNo; a rising value is how RunSale proves a receipt was printed.
        /// </summary>
        [DllImport("inposext.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_current_slip_no(uint timeout, ref uint no);

        /// <summary>
        /// The order matters: settings must exist before Connect uses _sicil and the addresses, and
        /// EnsureEcrReady may take a Z report or log in before any request is served. The accept
        /// loop never exits.
        /// </summary>
        static void Main(string[] args)
        {
            LoadConfig(args);
            Connect();
            EnsureEcrReady();

            var http = new HttpListener();
            // Four path roots are registered, all on loopback. Serve tells them apart by the
            // path's ending.
            http.Prefixes.Add("http://127.0.0.1:" + _httpPort + "/receipt/");
            http.Prefixes.Add("http://127.0.0.1:" + _httpPort + "/health/");
            http.Prefixes.Add("http://127.0.0.1:" + _httpPort + "/report/");
            http.Prefixes.Add("http://127.0.0.1:" + _httpPort + "/sections/");
            http.Start();
            Say("Köprü hazır: http://127.0.0.1:" + _httpPort + "/receipt/  (cihaz: " + _sicil + ")");
            // A background thread probes the register every 10–20 s while the main thread blocks
            // on GetContext.
            new Thread(KeepAlive) { IsBackground = true }.Start();
            while (true)
            {
                var ctx = http.GetContext();
                // ctx is declared inside the loop, so each queued work item captures its own
                // context. Requests run concurrently and rely on Gate for register access.
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        // --- ayarlar -----------------------------------------------------------------
        // config.json (program klasöründe) okunur, komut satırı argümanları üzerine yazar
        static void LoadConfig(string[] args)
        {
            // The file is looked up in the executable's folder, not the current working directory.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            if (File.Exists(path))
            {
                // A file holding JSON null gives an empty dictionary. Nothing here catches
                // exceptions, so bad JSON or non-numeric values stop Main before the listener
                // starts.
                var cfg = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8)) ?? new Dictionary<string, object>();
                object v;
                // Keys that are missing or null keep their defaults; the same upper-casing and
                // trimming is applied as on the command line.
                if (cfg.TryGetValue("sicil", out v) && v != null) _sicil = v.ToString().ToUpper().Trim();
                if (cfg.TryGetValue("ip", out v) && v != null) _listenIp = v.ToString().Trim();
                if (cfg.TryGetValue("port", out v) && v != null) _listenPort = Convert.ToUInt16(v);
                if (cfg.TryGetValue("http_port", out v) && v != null) _httpPort = Convert.ToInt32(v);
                if (cfg.TryGetValue("timeout", out v) && v != null) _timeout = Convert.ToUInt32(v);
            }
            // Flags are applied after config.json, so they override it. A flag with no following
            // value, or an unknown argument, is skipped. There is no timeout flag.
            for (int i = 0; i < args.Length; i++)
            {
                // The ++i consumes the value so it is not examined again as a flag.
                if (args[i] == "--sicil" && i + 1 < args.Length) _sicil = args[++i].ToUpper().Trim();
                else if (args[i] == "--ip" && i + 1 < args.Length) _listenIp = args[++i].Trim();
                else if (args[i] == "--port" && i + 1 < args.Length) _listenPort = Convert.ToUInt16(args[++i]);
                else if (args[i] == "--http_port" && i + 1 < args.Length) _httpPort = Convert.ToInt32(args[++i]);
            }
            // Startup continues with an empty _sicil; only this warning is printed.
            if (_sicil.Length == 0) Say("UYARI: sicil boş — config.json'a cihaz sicil numarasını (arka etiket) yazın.");
        }

        // --- canlı tutma -------------------------------------------------------------
        // Cihaz uykuya dalınca bağlantı kopabilir. Düzenli aralıklarla EcrState
        // sorgulanır: bağlantı kopmuşsa arka planda yeniden Initialize edilir.
        static void KeepAlive()
        {
            while (true)
            {
                // The thread sleeps before every probe, so the first check comes 20 s after start.
                Thread.Sleep(_kaDown ? 10000 : 20000);
                // Yazarkasayla işlem varsa ondan sonraki turda bakarız
                if (!Monitor.TryEnter(Gate)) continue;
                try
                {
                    InposEcrState st;
                    // Only CommunicationError and EcrIsNotResponding count as a lost link. Any
                    // other result, including other errors, clears _kaDown.
                    var err = InposExt.EcrState(_timeout, out st);
                    if (err == InposExtError.CommunicationError || err == InposExtError.EcrIsNotResponding)
                    {
                        // The message is logged only on the first failed probe of an outage.
                        if (!_kaDown) Say("Canlı tut: cihaz bağlantısı koptu (" + err + "), cihaz uykuda olabilir; arka planda yeniden bağlanma deneniyor");
                        _kaDown = true;
                        _quiet = true;
                        // The finally resets _quiet even if Connect throws; the outer catch then
                        // swallows the exception and Gate is still released.
                        try { err = Connect(); }
                        finally { _quiet = false; }
                        if (err == InposExtError.Success)
                        {
                            _kaDown = false;
                            Say("Canlı tut: cihaz yeniden bağlandı");
                        }
                    }
                    else _kaDown = false;
                }
                catch { }
                finally { Monitor.Exit(Gate); }
            }
        }
        // --- TimPOS oturumu ----------------------------------------------------------
        static InposExtError Connect()
        {
            // On the first call there is nothing to close. Later calls close everything first and
            // ignore any exception from that.
            if (_tried)
            {
                try { InposExt.CloseAll(); } catch { }
            }
            _tried = true;
            // Unlike the other calls, the last argument here is a fixed 5000 rather than _timeout.
            var err = InposExt.Initialize(1, _sicil, _listenIp, _listenPort, 5000);
            // The log line is suppressed only when _quiet is set and Initialize failed.
            if (!_quiet || err == InposExtError.Success) Say("Initialize: " + err + " (kod: " + (int)err + ")");
            if (err != InposExtError.Success) return err;
            err = InposExt.SetActiveDevice(_sicil);
            Say("SetActiveDevice: " + err);
            // Sections are reloaded after every successful connect, so after a reconnect the list
            // reflects the register's current definitions.
            if (err == InposExtError.Success) LoadSections();
            return err;
        }

        // Cihazdaki kısım tanımları okunur. Adı "%10" gibi olan kısım
        // o KDV oranındaki kalemler için seçilir.
        static readonly List<KeyValuePair<byte, string>> Sections = new List<KeyValuePair<byte, string>>();

        /// <summary>
        /// Probes sections 1 to 8 one at a time. Failed reads are logged and skipped, so the list
        /// can have gaps or be empty. Clearing first means callers see only the latest read.
        /// </summary>
        static void LoadSections()
        {
            Sections.Clear();
            for (byte i = 1; i <= 8; i++)
            {
                // A fresh zero-filled buffer is used for each section, and only the section byte
                // is filled in as input.
                var item = new byte[ItemSize];
                item[OffSection] = i;
                var serr = (InposExtError)inposext_section_data(_timeout, item);
                if (serr != InposExtError.Success) { Say("Kısım " + i + " okunamadı: " + serr); continue; }
                // The 97 name bytes are decoded as UTF-8 and cut at the first zero byte; for
                // example, bytes spelling "GIDA %1" followed by zeros give "GIDA %1".
                var ad = Encoding.UTF8.GetString(item, OffName, NameLen).Split('\0')[0].Trim();
                Sections.Add(new KeyValuePair<byte, string>(i, ad));
                // Price (8 bytes at 0) and unit (int at OffUnit) are read only for this log line.
                Say("Kısım " + i + ": " + ad + " (fiyat " + BitConverter.ToUInt64(item, 0) + ", birim " + BitConverter.ToInt32(item, OffUnit) + ")");
            }
            if (Sections.Count == 0) Say("UYARI: cihazdan kısım okunamadı");
        }

        // TimPOS'taki son fiş numarası — fişin kesilip kesilmediğini ayırmak için
        static uint SlipNo()
        {
            // Both a failed read and an exception return 0, and callers treat 0 as "counter
            // unknown", which disables the counter-based receipt checks.
            uint no = 0;
            try
            {
                var err = (InposExtError)inposext_current_slip_no(_timeout, ref no);
                if (err == InposExtError.Success) return no;
                // Only the first failure is logged.
                if (!_slipWarned) { _slipWarned = true; Say("UYARI: fiş sayacı okunamadı: " + err); }
            }
            catch (Exception e)
            {
                if (!_slipWarned) { _slipWarned = true; Say("UYARI: fiş sayacı işlevi yok: " + e.Message); }
            }
            return 0;
        }
        /// <summary>
        /// Shared by both warnings above, so at most one slip-counter warning is logged per run.
        /// </summary>
        static bool _slipWarned;

        // --- HTTP ---------------------------------------------------------------------
        static void Serve(HttpListenerContext ctx)
        {
            // Any exception becomes a JSON error reply. If writing that reply also fails, the
            // failure is swallowed.
            try
            {
                // Routing is case-insensitive and ignores a trailing slash, so "/Receipt/" and
                // "/receipt/" are treated the same.
                var path = ctx.Request.Url.AbsolutePath.ToLowerInvariant();
                // Health answers before the Origin check, without the lock and without contacting
                // the register.
                if (path.TrimEnd('/').EndsWith("/health"))
                {
                    Reply(ctx, "{\"ok\":true,\"sicil\":\"" + _sicil + "\"}");
                    return;
                }
                // A browser names the page that sent the request: only pages served on this
                // machine, such as the till's own, may reach the register.
                var origin = ctx.Request.Headers["Origin"];
                Uri from;
                if (origin != null && !(Uri.TryCreate(origin, UriKind.Absolute, out from) && from.IsLoopback))
                {
                    // The refusal is still a normal JSON reply; Reply never sets a status code, so
                    // it keeps the default status.
                    Reply(ctx, "{\"ok\":false,\"error\":\"Bu sayfadan gelen istek kabul edilmiyor\"}");
                    return;
                }
                // Sections are served for any HTTP method and run under Gate because they query
                // the register.
                if (path.TrimEnd('/').EndsWith("/sections"))
                {
                    string sres;
                    lock (Gate) { sres = RunSections(); }
                    Reply(ctx, sres);
                    return;
                }
                // Receipt and report requests must be POST; other methods get a JSON error.
                if (!ctx.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
                {
                    Reply(ctx, "{\"ok\":false,\"error\":\"POST bekleniyor\"}");
                    return;
                }
                string body;
                // The whole body is read as UTF-8 before the lock is taken.
                using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
                // The body is parsed here only to log the payment method, and only when the raw
                // text contains "method". A parse error here is answered by the outer catch.
                Say("İstek alındı: " + path + (body.Contains("\"method\"") ? " (ödeme: " + (Parse(body).ContainsKey("method") ? Parse(body)["method"] : "") + ")" : ""));
                string res;
                // Gate is held for the whole sale, which can include up to 100 s of polling plus
                // the ready and cancel waits. Other requests wait on the lock during that time,
                // and KeepAlive skips its rounds.
                lock (Gate)
                {
                    // Any path not ending in /report, meaning /receipt, goes to RunSale.
                    res = path.TrimEnd('/').EndsWith("/report") ? RunReport(body) : RunSale(body);
                }
                Say("Yanıt: " + res);
                Reply(ctx, res);
            }
            catch (Exception e)
            {
                // The exception message is escaped so its quotes and backslashes do not break the
                // hand-built JSON.
                try { Reply(ctx, "{\"ok\":false,\"error\":\"" + JsonEscape(e.Message) + "\"}"); }
                catch { }
            }
        }

        /// <summary>
        /// Writes a UTF-8 JSON body with an exact length; closing the output stream finishes the
        /// response.
        /// </summary>
        static void Reply(HttpListenerContext ctx, string json)
        {
            var b = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.OutputStream.Close();
        }

        // --- Satış akışı ---------------------------------------------------------------
        static Dictionary<string, object> Parse(string json)
        {
            // A body of JSON null yields an empty dictionary, so lookups with ContainsKey still
            // work.
            return Json.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Once a sale has been opened, the failure paths call CancelSale before replying. The
        /// reply's no_receipt flag is set only where the code is sure nothing was printed.
        /// </summary>
        static string RunSale(string bodyText)
        {
            var body = Parse(bodyText);

            // 1) Cihaz state sorgusu + hazır olmayan durumlardan geri dön
            InposEcrState st = InposEcrState.Unknown;
            // This may reconnect, take a pending Z report or log a cashier in before the sale.
            var stErr = EnsureEcrReady();
            // Only link errors produce asleep and no_receipt, because no document can have been
            // started.
            if (stErr == InposExtError.CommunicationError || stErr == InposExtError.EcrIsNotResponding)
            {
                Say("HATA: Yazarkasaya bağlanılamadı (" + stErr + "): cihaz uykuda, kapalı ya da ağda değil");
                // no_receipt: hiçbir şey kesilmedi
                return "{\"ok\":false,\"no_receipt\":true,\"asleep\":true,\"error\":\"Yazarkasaya ulaşılamıyor: cihaz uykuda ya da kapalı olabilir. Cihazın ekranına dokunup uyandırın, sonra yeniden deneyin\"}";
            }
            // Covers other errors, such as a failed Z report or login inside EnsureEcrReady.
            if (stErr != InposExtError.Success) return Fail(stErr, "Cihaz durumu uygun değil (Z raporu/müşteri girişi)");

            // 1b) iptal isteği: cihazdaki satış iptal edilir
            var op = (body.ContainsKey("op") ? body["op"] : null) == null ? "" : body["op"].ToString().ToLowerInvariant();
            if (op == "cancel")
            {
                // A cancel request returns here without opening a new sale.
                stErr = InposExt.CancelSale(_timeout);
                if (stErr != InposExtError.Success) return Fail(stErr, "Satış iptal edilemedi");
                return "{\"ok\":true}";
            }

            // A sale left open from earlier (SaleBegin) is cancelled first so the new sale starts
            // clean.
            stErr = InposExt.EcrState(_timeout, out st);
            if (stErr == InposExtError.Success && st == InposEcrState.SaleBegin)
            {
                InposExt.CancelSale(_timeout);
                stErr = InposExt.EcrState(_timeout, out st);
            }
            {
                var waitWatch = System.Diagnostics.Stopwatch.StartNew();
                // Polls every 150 ms for up to 10 s until the state reads without error and is
                // Idle or SaleCollect.
                while (waitWatch.Elapsed.TotalSeconds < 10 &&
                      (stErr != InposExtError.Success ||
                       (st != InposEcrState.Idle && st != InposEcrState.SaleCollect)))
                {
                    Thread.Sleep(150);
                    stErr = InposExt.EcrState(_timeout, out st);
                }
                // Only waits longer than 300 ms are logged.
                if (waitWatch.ElapsedMilliseconds > 300)
                    Say("Cihazın hazır olması beklendi: " + waitWatch.ElapsedMilliseconds + " ms (son ekran: " + st + ")");
                // JournalFull gets its own message because it needs a key press on the device.
                if (stErr != InposExtError.Success || (st != InposEcrState.Idle && st != InposEcrState.SaleCollect))
                    return Fail(stErr, st == InposEcrState.JournalFull
                        ? "Yazarkasa önceki satışın iş yeri nüshasını bekliyor: cihazda GİRİŞ tuşuna basıp yeniden deneyin"
                        : "Yazarkasa önceki işlemi bitirmedi (ekran: " + st + "). Cihaz ana ekrana dönünce yeniden deneyin");
            }

            // 2) Fiş numarası sayacı — başlamadan önce okunur
            uint slipBefore = SlipNo();

            // 2.5) Satış başlat
            stErr = InposExt.StartSale(_timeout);
            // slipBefore, read just above before StartSale, is the baseline: a higher value later
            // proves a receipt printed, and 0 disables those checks.
            if (stErr != InposExtError.Success) return Fail(stErr, "Satış başlatılamadı");

            // 3) Kalemleri ekle — cihaz toplamı da alınır
            var items = body.ContainsKey("items") ? body["items"] as IEnumerable : null;
            // Items must be a JSON array; a JSON string would otherwise enumerate as characters.
            // The sale is already open, so it is cancelled. An empty array passes this check.
            if (items == null || items is string)
            {
                try { InposExt.CancelSale(_timeout); } catch { }
                Say("HATA: Kalem listesi boş/okunamadı");
                return "{\"ok\":false,\"error\":\"Kalem listesi boş\"}";
            }
            // Filled from the device's running totals after each pass.
            ulong cihazToplam = 0;
            // The till's total in hundredths, for example 123.455 → 12346. A missing total gives
            // 0, which turns off the total comparison and with it the second pass.
            ulong kasaToplam = body.ContainsKey("total") ? Kurus(DecOf(body, "total")) : 0;
            // Records whether the current pass used any item's discount field.
            bool indirimli = false;
            // İlk geçişte indirim kalemin indirim alanına yazılır. Cihaz toplamı
            // kasa toplamını tutmazsa satış iptal edilip ikinci geçişte net tutar
            // birim fiyata yansıtılarak yeniden yazılır.
            for (int pass = 0; pass < 2; pass++)
            {
                // On the second pass, discounts go into the unit price instead of the discount
                // field.
                bool distribute = pass == 1;
                indirimli = false;
                cihazToplam = 0;
                // Reset on each pass; every native add updates it, so after the loop it holds the
                // totals of the whole sale.
                InposEcrSaleTotals totals = new InposEcrSaleTotals();
                foreach (var raw in items)
                {
                    // Each item is re-serialised and parsed so it can be read as a dictionary
                    // whatever runtime type the serializer produced.
                    var it = Parse(Json.Serialize(raw));
                    // A missing name becomes "ÜRÜN", while a name present as null becomes "".
                    string name = (it.ContainsKey("name") ? (it["name"] ?? "") : "ÜRÜN").ToString();
                    // For example, a price of 12.50 becomes 1250.
                    ulong price = Kurus(DecOf(it, "price"));
                    ulong iskKurus = 0;
                    // Quantity is carried as thousandths, so qty 2.5 gives mult 2500. A missing qty
                    // is one unit; a zero or unparseable qty reads as 0 and is raised to 1, which
                    // the device sees as 0.001 of a unit.
                    decimal qty = it.ContainsKey("qty") && it["qty"] != null ? DecOf(it, "qty") : 1;
                    // qty is rounded to the nearest thousandth, for example 0.3333 becomes 333.
                    long mult = Math.Max(1, (long)Math.Round(qty * 1000));
                    // Items without net are written at list price with no discount.
                    if (it.ContainsKey("net") && it["net"] != null)
                    {
                        ulong net = Kurus(DecOf(it, "net"));
                        // The list amount in hundredths, rounded away from zero: price 1250 with
                        // qty 3 (mult 3000) gives 3750.
                        ulong brut = (ulong)Math.Round((decimal)price * mult / 1000, MidpointRounding.AwayFromZero);
                        // A zero net skips the item entirely; nothing is sent to the device for
                        // it.
                        if (net == 0) { Say("Kalem atlandı (tutarı 0, ikram): " + name); continue; }
                        // First pass only: with list 3750 and net 3000, the discount is 750 and
                        // indirimli is set.
                        if (net < brut && !distribute)
                        {
                            iskKurus = brut - net;
                            indirimli = true;
                            // Fişte: "ÜRÜN İNDİRİM %50"
                            string eki = " İNDİRİM %" + Math.Round((decimal)iskKurus * 100 / brut, 2).ToString("0.##", new CultureInfo("tr-TR"));
                            name = name.Trim();
                            // The name is shortened so that name plus suffix fits in 32
                            // characters, keeping at least one character of the name.
                            if (name.Length + eki.Length > 32) name = name.Substring(0, Math.Max(1, 32 - eki.Length)).TrimEnd();
                            name = name + eki;
                        }
                        // When a discount is set, the item keeps its list price and this is only a
                        // log line.
                        if (iskKurus > 0)
                            Say("Kalem indirimi: " + name + " liste " + brut + ", indirim " + iskKurus + ", net " + net + " kuruş");
                        else if (net != brut)
                        {
                            // Net tutar adede tam bölünüyorsa birim fiyat = net / adet;
                            // bölünmüyorsa kalem tek adet net tutarla yazılır, adet ada eklenir.
                            if ((net * 1000) % (ulong)mult == 0)
                            {
                                // Reached on the second pass for discounted items, or whenever net
                                // differs from list without a discount. For example, net 3000 with
                                // mult 3000: 3000000 % 3000 = 0, so the unit price is 1000.
                                price = (net * 1000) / (ulong)mult;
                            }
                            else
                            {
                                // For example, net 1000 with qty 3: 1000000 % 3000 = 1000, so the
                                // item becomes "3x NAME" at price 1000 with quantity 1 (mult
                                // 1000).
                                name = qty.ToString("0.###", CultureInfo.InvariantCulture) + "x " + name;
                                price = net;
                                mult = 1000;
                            }
                            Say("Kalem net tutarla yazıldı: " + name + " liste " + brut + " → net " + net + " kuruş");
                        }
                    }
                    // A section of 1–8 given on the item wins and is truncated to a byte (2.7 →
                    // 2); otherwise the VAT rate picks one. The name is limited to 52 UTF-8 bytes,
                    // the unit is always Piece and the discount rate is 0.
                    InposExtError serr = NativeAddSaleItem(new InposEcrSaleItem
                    {
                        name = TrimBytes(name, 52),
                        unitPrice = price,
                        multiplier = (uint)mult,
                        section = DecOf(it, "section") >= 1 && DecOf(it, "section") <= 8 ? (byte)DecOf(it, "section") : PickSection(DecOf(it, "vat")),
                        unit = Unit.Piece,
                        discountRate = 0,
                        discountAmount = iskKurus
                    }, ref totals);
                    // A single failed item cancels the whole sale.
                    if (serr != InposExtError.Success)
                    {
                        try { InposExt.CancelSale(_timeout); } catch { }
                        return Fail(serr, "Kalem eklenemedi: " + name);
                    }
                }
                // Both device figures are compared with the till total below.
                cihazToplam = totals.totalAmount;
                Say("Cihaz toplamı " + cihazToplam + " kuruş (ödenecek " + totals.amountToPay + "), kasa toplamı " + kasaToplam + " kuruş" + (indirimli ? ", indirim alanıyla" : ""));
                // A second pass happens only when discounts were used, a till total is known, and
                // neither device figure matches it. For example, till 3000 against device
                // 3750/2999 retries. Because pass < 2, the loop also ends after the second pass
                // whatever the totals are.
                if (!indirimli || kasaToplam == 0 || cihazToplam == kasaToplam || totals.amountToPay == kasaToplam) break;
                // indirim alanı beklenen toplamı vermedi; indirim kalem fiyatlarına yansıtılıp yeniden yazılır
                Say("UYARI: indirim alanı beklenen toplamı vermedi, satış iptal edilip indirimli fiyatla yeniden yazılıyor");
                // After cancelling, the code waits up to 10 s in 200 ms steps for Idle or
                // SaleCollect. The wait's outcome is not checked; StartSale's result decides.
                try { InposExt.CancelSale(_timeout); } catch { }
                var cancelWatch = System.Diagnostics.Stopwatch.StartNew();
                do { Thread.Sleep(200); stErr = InposExt.EcrState(_timeout, out st); }
                while (cancelWatch.Elapsed.TotalSeconds < 10 && (stErr != InposExtError.Success || (st != InposEcrState.Idle && st != InposEcrState.SaleCollect)));
                stErr = InposExt.StartSale(_timeout);
                if (stErr != InposExtError.Success) return Fail(stErr, "Satış yeniden başlatılamadı");
            }

            // 4) Ödemeler (öncekiler parçalı ödeme olarak cihaza eklenir, sonuncusu kapatır)
            var payments = new List<Dictionary<string, object>>();
            // Payments are kept in order, and only those whose amount parses above 0.
            var pays = body.ContainsKey("payments") ? body["payments"] as IEnumerable : null;
            if (pays != null && !(pays is string))
                foreach (var p0 in pays)
                {
                    var pd = Parse(Json.Serialize(p0));
                    if (DecOf(pd, "amount") > 0) payments.Add(pd);
                }
            // All payments except the last are added with their amounts. The last one only
            // supplies the type for EndSale, and its amount is not sent. For example, 50 card and
            // 30 cash becomes AddPayment(CreditCard, 5000) followed by EndSale(Cash).
            for (int k = 0; k < payments.Count - 1; k++)
            {
                var perr = InposExt.AddPayment(PayType(payments[k].ContainsKey("method") ? payments[k]["method"] : null), Kurus(DecOf(payments[k], "amount")));
                if (perr != InposExtError.Success)
                {
                    try { InposExt.CancelSale(_timeout); } catch { }
                    return Fail(perr, "Parçalı ödeme cihaza eklenemedi");
                }
            }
            // Without a payments list, the top-level method is used; a missing method means Cash.
            PaymentType pay = payments.Count > 0
                ? PayType(payments[payments.Count - 1].ContainsKey("method") ? payments[payments.Count - 1]["method"] : null)
                : PayType(body.ContainsKey("method") ? body["method"] : null);
            stErr = InposExt.EndSale(pay);
            if (stErr != InposExtError.Success)
            {
                try { InposExt.CancelSale(_timeout); } catch { }
                return Fail(stErr, "Satış kapatılamadı (ödeme)");
            }

            // 5) Belgenin kesilmesini bekle: ödeme alınıp alınmadığı dahil
            bool onayBekleniyor = (pay != PaymentType.Cash);
            // onayBekleniyor is true if any payment is non-cash. A cash-only sale can be accepted
            // below without proof from the counter.
            for (int k = 0; k < payments.Count - 1; k++)
                if (PayType(payments[k].ContainsKey("method") ? payments[k]["method"] : null) != PaymentType.Cash) onayBekleniyor = true;
            // Polls every 200 ms for up to 100 s.
            var wstSale = System.Diagnostics.Stopwatch.StartNew();
            string odemeSikinti = "";
            uint receipt = 0, z = 0;
            bool payDone = false, payPromptSeen = false;
            string immediateFailure = null;
            System.Diagnostics.Stopwatch cardTimeout = null; // tahsilat hatasının süresi
            System.Diagnostics.Stopwatch apprTimeout = null; // uygulama cevabı bekleme süresi
            // Elapsed time of the last counter read, used to limit reads to one per second.
            long slipPoll = 0;
            // Starts as null so the first state read is always logged.
            InposEcrState? lastSt = null;
            InposEcrSaleState saleSt = default(InposEcrSaleState);
            while (wstSale.Elapsed.TotalSeconds < 100)
            {
                Thread.Sleep(200);
                // A failed state read just moves on to the next round.
                if (InposExt.EcrSaleState(_timeout, out st, out saleSt) != InposExtError.Success) continue;
                // ekran değişimleri süreleriyle günlüğe yazılır
                if (st != lastSt)
                {
                    Say("Ekran: " + st + " / " + saleSt + " (" + wstSale.ElapsedMilliseconds + " ms)");
                    lastSt = st;
                }
                // Seeing a payment or app screen shortens the collect-error grace from 3000 to
                // 1500 ms and enables the app-response timer.
                if (st == InposEcrState.AppInterface || st == InposEcrState.Payment8 || st == InposEcrState.Payment6) payPromptSeen = true;
                // A card cancelled on the device ends the wait at once as a failure.
                if (st == InposEcrState.CardCancelled) { immediateFailure = "Kart ödemesi cihazda iptal edildi"; break; }
                if (st == InposEcrState.JournalFull)
                {
                    // Cihaz iş yeri nüshasını bekliyorsa fiş kesilmiştir; uyarı olarak bildirilir
                    odemeSikinti = "İş yeri nüshası için cihazda GİRİŞ tuşuna basın";
                    payDone = true;
                    break;
                }
                // Fiş sayacı saniyede bir okunur; artmışsa fiş kesilmiştir
                if (slipBefore > 0 && wstSale.ElapsedMilliseconds - slipPoll >= 1000)
                {
                    // The counter is read only when the baseline is known; a higher value ends the
                    // wait as a success.
                    slipPoll = wstSale.ElapsedMilliseconds;
                    uint cur = SlipNo();
                    if (cur > slipBefore) { payDone = true; break; }
                }
                // Satış ekranında tahsilat hatası sürüyorsa ödeme alınmadı sayılır
                if (st == InposEcrState.SaleBegin && saleSt == InposEcrSaleState.CollectError)
                {
                    // CollectError must last without a break: any other state resets the stopwatch
                    // through the else branch.
                    if (cardTimeout == null) cardTimeout = System.Diagnostics.Stopwatch.StartNew();
                    else if (cardTimeout.ElapsedMilliseconds >= (payPromptSeen ? 1500 : 3000))
                    {
                        immediateFailure = "Ödeme alınmadı (kart reddedildi, bakiye yetersiz ya da ödemeden vazgeçildi)";
                        break;
                    }
                }
                else cardTimeout = null;
                if (st == InposEcrState.AppResponseWaiting && onayBekleniyor && payPromptSeen && slipBefore > 0)
                {
                    // Counted only for non-cash sales after a payment screen with the counter
                    // known; 8 s of this state without a break means the payment failed.
                    if (apprTimeout == null) apprTimeout = System.Diagnostics.Stopwatch.StartNew();
                    else if (apprTimeout.ElapsedMilliseconds >= 8000)
                    {
                        immediateFailure = "Ödeme alınmadı (yazarkasa uyarı ekranında bekliyor)";
                        break;
                    }
                }
                else apprTimeout = null;
                // Returning to SaleCollect, Idle or NeedLogin ends the polling; the slip counter
                // decides the outcome below.
                if (st == InposEcrState.SaleCollect || st == InposEcrState.Idle || st == InposEcrState.NeedLogin) break;
            }
            // Döngüden sonra fiş sayacı yeniden okunur; değişmediyse kısa bir süre daha beklenir
            uint first = 0;
            // Up to 6 reads, 200 ms apart, until a nonzero counter comes back; skipped when the
            // baseline is unknown.
            for (int a = 0; a < 6 && first == 0 && slipBefore > 0; a++)
            {
                first = SlipNo();
                if (first == 0) Thread.Sleep(200);
            }
            // If the counter has not moved and no verdict exists yet, up to 5 more reads are made
            // 300 ms apart. A zero read keeps the previous value.
            if (!payDone && immediateFailure == null && slipBefore > 0 && first == slipBefore)
                for (int a = 0; a < 5 && first == slipBefore; a++)
                {
                    Thread.Sleep(300);
                    uint cur = SlipNo();
                    if (cur > 0) first = cur;
                }
            Say("Sonuç: fiş no önce " + slipBefore + ", sonra " + first + ", ekran " + st + "/" + saleSt + ", ödeme ekranı " + (payPromptSeen ? "görüldü" : "görülmedi") + ", " + wstSale.ElapsedMilliseconds + " ms" + (immediateFailure != null ? ", ön karar: " + immediateFailure : ""));
            // A risen counter overrides any earlier failure verdict; for example, baseline 41 and
            // a read of 42 count as printed.
            if (slipBefore > 0 && first > slipBefore)
            {
                payDone = true;
                immediateFailure = null;
            }
            else if (!payDone && immediateFailure == null)
            {
                // Fallbacks are checked in order: the wait timed out; the counter is readable but
                // not higher, so the sale was cancelled; a card result is unconfirmed; otherwise a
                // cash sale with no proof is taken as done.
                if (wstSale.Elapsed.TotalSeconds >= 100)
                    immediateFailure = "Yazarkasada işlem hâlâ sürüyor: cihazda tamamlayın ya da iptal edin";
                else if (slipBefore > 0 && first > 0)
                    immediateFailure = "Satış cihazda iptal edildi, fiş kesilmedi";
                else if (onayBekleniyor)
                    immediateFailure = "Kartlı ödemenin sonucu yazarkasadan doğrulanamadı";
                else
                    payDone = true;
            }
            // Without a printed document, the open sale is cancelled.
            if (!payDone)
            {
                // Belge kesilmedi: satış atılır. Sayaç değişmediyse no_receipt ile bildirilir.
                try { InposExt.CancelSale(_timeout); } catch { }
                // no_receipt is sent only when the counter is known, unchanged and the wait did
                // not time out. Other failures reply without it, leaving open whether something
                // printed.
                if (slipBefore > 0 && first == slipBefore && wstSale.Elapsed.TotalSeconds < 100)
                { Say("RET: " + immediateFailure + " (fiş kesilmedi, sayaç " + first + ")"); return "{\"ok\":false,\"no_receipt\":true,\"error\":\"" + JsonEscape(immediateFailure) + "\"}"; }
                // Passing Success keeps an error name from being added to the message.
                return Fail(InposExtError.Success, immediateFailure);
            }

            // Receipt and Z numbers are reported only when the counter proved the print; otherwise
            // they are empty strings, and a failed CurrentZ also leaves z empty.
            if (first > slipBefore && slipBefore > 0) { receipt = first; uint zn; if (InposExt.CurrentZ(_timeout, out zn) == InposExtError.Success) z = zn; }
            var okResp = new Dictionary<string, object>
            {
                { "ok", true }, { "receipt_no", receipt > 0 ? receipt.ToString() : "" },
                { "z_no", z > 0 ? z.ToString() : "" }, { "ms", wstSale.ElapsedMilliseconds }
            };
            Say("Fiş tamam, bekleme " + wstSale.ElapsedMilliseconds + " ms");
            // The warning comes only from the JournalFull exit.
            if (odemeSikinti.Length > 0) okResp["warning"] = odemeSikinti;
            // Fiş cihazın yazıcısından çıkar
            okResp["message"] = "Fiş cihazdan çıktı (TimPOS)";
            // ms is the time spent in the post-EndSale wait.
            return Json.Serialize(okResp);
        }

        // --- X/Z raporu -------------------------------------------------------------------
        static string RunReport(string bodyText)
        {
            var body = Parse(bodyText);
            // The type is trimmed and upper-cased, so "x" and " z " are accepted.
            string stype = ((body.ContainsKey("type") ? (body["type"] ?? "") : "").ToString() ?? "").Trim().ToUpperInvariant();
            if (stype != "X" && stype != "Z") return "{\"ok\":false,\"error\":\"Rapor türü X ya da Z olmalı\"}";
            InposEcrState st = InposEcrState.Unknown;
            var err = EnsureEcrReady();
            // EnsureEcrReady may already take a Z report or log in before the requested report.
            if (err != InposExtError.Success) return Fail(err, "Cihaz durumu okunamadı");
            err = InposExt.EcrState(_timeout, out st);
            if (err != InposExtError.Success) return Fail(err, "Cihaz durumu okunamadı");
            // Unlike RunSale, an open sale here is refused rather than cancelled.
            if (st == InposEcrState.SaleBegin) return "{\"ok\":false,\"error\":\"Cihazda açık satış var, önce satışı bitirin\"}";
            // NeedZReport blocks only X; a Z request goes ahead.
            if (st == InposEcrState.NeedZReport && stype == "X") return "{\"ok\":false,\"error\":\"Cihaz önce Z raporu istiyor\"}";
            if (st == InposEcrState.NeedLogin) { err = InposExt.Login(_timeout); if (err != InposExtError.Success) return Fail(err, "Cihazda kasiyer girişi yapılamadı"); }
            Say(stype + " raporu alınıyor…");
            err = stype == "X" ? InposExt.XReport() : InposExt.ZReport();
            if (err != InposExtError.Success) return Fail(err, stype + " raporu alınamadı");
            return "{\"ok\":true,\"type\":\"" + stype + "\",\"message\":\"" + stype + " raporu cihazdan çıktı\"}";
        }

        // --- yardımcılar ---
        // Kalem 128 baytlık blok olarak doğrudan inposext_add_sale_item'a verilir:
        // birim fiyat (kuruş), adet×1000, indirim oranı, indirim tutarı (kuruş), ad, kısım, birim
        static InposExtError NativeAddSaleItem(InposEcrSaleItem it, ref InposEcrSaleTotals totals)
        {
            // Layout: bytes 0–7 price, 8–11 multiplier, 12–15 discount rate, 16–23 discount
            // amount, name from 24, section at 121, unit at 124–127. BitConverter writes in the
            // machine's byte order.
            var item = new byte[ItemSize];
            Array.Copy(BitConverter.GetBytes(it.unitPrice), 0, item, 0, 8);      // U1 kuruş
            Array.Copy(BitConverter.GetBytes(it.multiplier), 0, item, 8, 4);      // U2 adet×1000
            Array.Copy(BitConverter.GetBytes(it.discountRate), 0, item, 12, 4);  // U3
            Array.Copy(BitConverter.GetBytes(it.discountAmount), 0, item, 16, 8);// U4 kuruş
            var nb = Encoding.UTF8.GetBytes(it.name ?? "");
            // At most 96 name bytes are copied, so the 97-byte field always ends with a zero byte.
            Array.Copy(nb, 0, item, OffName, Math.Min(nb.Length, NameLen - 1));
            item[OffSection] = it.section;
            Array.Copy(BitConverter.GetBytes((int)it.unit), 0, item, OffUnit, 4);
            return (InposExtError)inposext_add_sale_item(_timeout, item, ref totals);
        }

        /// <summary>
        /// Only link errors abort; otherwise sections are read fresh on every call, whatever the
        /// register state.
        /// </summary>
        static string RunSections()
        {
            var st = EnsureEcrReady();
            if (st == InposExtError.CommunicationError || st == InposExtError.EcrIsNotResponding)
                return Fail(st, "Yazarkasaya bağlanılamadı");
            LoadSections();
            var list = new List<object>();
            foreach (var kv in Sections)
                list.Add(new Dictionary<string, object> { { "no", (int)kv.Key }, { "name", kv.Value } });
            return Json.Serialize(new Dictionary<string, object> { { "ok", true }, { "sections", list } });
        }

        /// <summary>KDV oranına (kasa %20 → "20") eşleşen kısım; eşleşme yoksa ilk.</summary>
        static byte PickSection(decimal vat)
        {
            // The list is loaded lazily if empty; if it is still empty, section 1 is used.
            if (Sections.Count == 0) LoadSections();
            if (Sections.Count == 0) return 1;
            // VAT is rounded to an integer (20 → "20"). Digits after "%" in a name are compared
            // whole, so "%1" does not match "10". The first matching section wins; for example,
            // "GIDA % 10" matches 10.
            string v = ((int)Math.Round(vat)).ToString();
            foreach (var kv in Sections)
                foreach (Match m in Regex.Matches(kv.Value, @"%\s*(\d+)"))
                    if (m.Groups[1].Value == v) return kv.Key;
            // The fallback is the first section that was read, which is not necessarily section 1.
            Say("UYARI: %" + v + " KDV için kısım adında eşleşme yok, kısım " + Sections[0].Key + " kullanıldı");
            return Sections[0].Key;
        }

        /// <summary>
        /// Reconnects on link errors, takes a Z report if required, then logs in if required.
        /// Success means the state was readable and those steps ran, not that the register is Idle.
        /// </summary>
        static InposExtError EnsureEcrReady()
        {
            InposEcrState st = InposEcrState.Unknown;
            var err = InposExt.EcrState(_timeout, out st);
            if (err == InposExtError.CommunicationError || err == InposExtError.EcrIsNotResponding)
            {
                Say("Cihaz bağlantısı yok (" + err + "), yeniden bağlanılıyor…");
                err = Connect();
                if (err == InposExtError.Success) err = InposExt.EcrState(_timeout, out st);
            }
            if (err != InposExtError.Success) return err;
            // Any sale, report or section request can therefore trigger a Z report on its own.
            if (st == InposEcrState.NeedZReport)
            {
                Say("Z raporu gerekli — alınıyor…");
                err = InposExt.ZReport();
                if (err != InposExtError.Success) return err;
                err = InposExt.EcrState(_timeout, out st);
            }
            if (err == InposExtError.Success && st == InposEcrState.NeedLogin)
            {
                err = InposExt.Login(_timeout);
                if (err != InposExtError.Success) return err;
                err = InposExt.EcrState(_timeout, out st);
            }
            return err;
        }

        /// <summary>
        /// Logs the error with the library's detail when available. The reply appends the error
        /// name unless e is Success.
        /// </summary>
        static string Fail(InposExtError e, string what)
        {
            string ayrinti = "";
            try
            {
                ayrinti = ", ayrıntı:" + InposExt.ErrorDetail();
            }
            catch { }
            Say("HATA: " + what + " — " + e + " (kod " + (int)e + ")" + ayrinti);
            return "{\"ok\":false,\"error\":\"" + JsonEscape(what + (e == InposExtError.Success ? "" : " (" + e + ")")) + "\"}";
        }

        static void Say(string s)
        {
            // Uses local time with no date.
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + s);
        }

        static string JsonEscape(string s)
        {
            // Only backslashes and quotes are escaped; this is used for messages placed into
            // hand-built JSON.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        static ulong Kurus(decimal v)
        {
            // Rounds away from zero: 12.345 → 1234.5 → 1235.
            return (ulong)Math.Round(v * 100, MidpointRounding.AwayFromZero);
        }

        static decimal DecOf(Dictionary<string, object> d, string k)
        {
            decimal v = 0;
            object o;
            // Commas become dots, so "12,50" reads as 12.50. A missing, null or unparseable value
            // gives 0.
            if (d.TryGetValue(k, out o) && o != null) decimal.TryParse(o.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out v);
            return v;
        }

        static string TrimBytes(string s, int maxBytes)
        {
            var b = Encoding.UTF8.GetBytes(s ?? "");
            if (b.Length <= maxBytes) return s ?? "";
            // The cut falls at the byte limit, and a character split there decodes as U+FFFD,
            // which is trimmed off; for example, half of a "Ü" at byte 52 is dropped.
            return Encoding.UTF8.GetString(b, 0, maxBytes).TrimEnd(new[] { '\uFFFD' });
        }

        static PaymentType PayType(object m)
        {
            string s = (m ?? "").ToString().ToLowerInvariant();
            // "card", "eft_pos", or any text with "kart" but not "yemek" means card; "other",
            // "meal" or any text with "yemek" means Other; everything else, including empty, means
            // Cash.
            if (s == "card" || (s.Contains("kart") && !s.Contains("yemek")) || s == "eft_pos")
                return PaymentType.CreditCard;
            if (s == "other" || s == "meal" || s.Contains("yemek"))
                return PaymentType.Other;
            return PaymentType.Cash;
        }
    }
}
