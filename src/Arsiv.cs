/*
 * Runs a local HTTP server on localhost and a tray icon, serving one archive HTML page plus the
 * files found in the configured source folders. Main sets up the server: it makes sure the HTML
 * exists, then either reuses an instance already serving the same folder or binds the first free
 * port. Dinle then accepts connections on a background thread and passes each one to Isle on the
 * thread pool. Isle routes each path to a handler: status, indexing, change check, shutdown,
 * saving, file streaming, opening, thumbnails, PDF pages, or one of the two allowed HTML pages.
 * Indexing runs the bundled Python in the background and writes into gunlukMetin, which status
 * reads; saves and shutdown share the lock kilit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class Arsiv
{
    /// <summary>
    /// File name served at "/" and rewritten in place by /api/kaydet.
    /// </summary>
    const string HTML = "Arsiv.html";
    /// <summary>
    /// Saving replaces the text between this exact tag and the next &lt;/script&gt;. The match is
    /// ordinal, so the HTML must contain the tag written character for character like this.
    /// </summary>
    const string AC = "<script type=\"application/json\" id=\"kullanici\">";
    static string KOK;
    /// <summary>
    /// Serializes rewrites of the HTML file. /api/kapat briefly takes it before exiting, so a save
    /// already in progress finishes first.
    /// </summary>
    static readonly object kilit = new object();
    /// <summary>
    /// Request threads read this flag while the indexing thread clears it in its finally block.
    /// </summary>
    static volatile bool dizinleniyor;
    /// <summary>
    /// Holds the indexing log, and doubles as the lock that guards both starting a run and
    /// appending log lines.
    /// </summary>
    static readonly StringBuilder gunlukMetin = new StringBuilder();
    /// <summary>
    /// Result of the last indexing run: 0 while a run is active or after success, -1 when the tools
    /// are missing or the run threw, otherwise the script's exit code.
    /// </summary>
    static int sonKod;
    static HttpListener dinleyici;
    static string adres;

    // ---------------- dil ----------------
    static string M(string tr, string en, string de, string fr, string es)
    {
        // Chooses by two-letter UI language code; any other language falls back to English, so an
        // Italian system gets the en text.
        switch (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
        { case "tr": return tr; case "de": return de; case "fr": return fr; case "es": return es; default: return en; }
    }
    static string Ad { get { return M("Belge Arşivi", "Document Archive", "Dokumentenarchiv", "Archive de documents", "Archivo de documentos"); } }

    [STAThread]
    static void Main()
    {
        // Every later path (sources, tools, HTML, backups) is built from this folder.
        KOK = Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath));
        // The _arac folder is treated as the sign that the program runs from an extracted folder
        // rather than from inside the ZIP.
        if (!Directory.Exists(Path.Combine(KOK, "_arac")))
        {
            MessageBox.Show(M("Önce ZIP dosyasını çıkarın.\n\nZIP penceresini kapatın, ZIP dosyasına sağ tıklayıp \"Tümünü ayıkla\" ile çıkarın ve çıkan Belge_Arsivi klasöründeki Arşiv Başlat'ı açın.",
                "Please extract the ZIP file first.\n\nClose the ZIP window, right-click the ZIP file, choose \"Extract All\", then open Arşiv Başlat in the extracted Belge_Arsivi folder.",
                "Bitte entpacken Sie zuerst die ZIP-Datei.\n\nSchließen Sie das ZIP-Fenster, klicken Sie mit der rechten Maustaste auf die ZIP-Datei, wählen Sie \"Alle extrahieren\" und öffnen Sie dann Arşiv Başlat im entpackten Ordner Belge_Arsivi.",
                "Veuillez d'abord extraire le fichier ZIP.\n\nFermez la fenêtre du ZIP, faites un clic droit sur le fichier ZIP, choisissez « Extraire tout », puis ouvrez Arşiv Başlat dans le dossier Belge_Arsivi extrait.",
                "Primero extraiga el archivo ZIP.\n\nCierre la ventana del ZIP, haga clic derecho en el archivo ZIP, elija \"Extraer todo\" y abra Arşiv Başlat en la carpeta Belge_Arsivi extraída."),
                Ad, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // On first run the template becomes the archive page; an existing page is never
        // overwritten.
        if (!File.Exists(Path.Combine(KOK, HTML)) && File.Exists(Path.Combine(KOK, "_arac", "sablon.html")))
            File.Copy(Path.Combine(KOK, "_arac", "sablon.html"), Path.Combine(KOK, HTML));
        if (!File.Exists(Path.Combine(KOK, HTML)))
        {
            MessageBox.Show(HTML + M(" bu klasörde bulunamadı:", " was not found in this folder:", " wurde in diesem Ordner nicht gefunden:", " est introuvable dans ce dossier :", " no se encuentra en esta carpeta:") + "\n" + KOK, Ad, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Ports are tried in order. If an instance already serving this same KOK answers, the
        // browser is opened there and this process ends. Otherwise the first port whose Start
        // succeeds is used, and a port held by anything else is skipped.
        foreach (int port in new int[] { 47715, 47716, 47717, 47718, 47719, 47720 })
        {
            string a = "http://localhost:" + port + "/";
            if (ZatenCalisiyor(a)) { Ac(a); return; }
            try
            {
                var l = new HttpListener();
                l.Prefixes.Add(a); l.Start();
                dinleyici = l; adres = a; break;
            }
            catch { continue; }
        }
        if (dinleyici == null)
        {
            MessageBox.Show(M("Yerel sunucu başlatılamadı.", "The local server could not be started.", "Der lokale Server konnte nicht gestartet werden.", "Le serveur local n'a pas pu démarrer.", "No se pudo iniciar el servidor local."), Ad); return;
        }
        // Background thread, so it does not keep the process alive after the tray loop ends.
        new Thread(Dinle) { IsBackground = true }.Start();
        Application.EnableVisualStyles();
        // The /tarayicisiz argument starts the server without opening a browser.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "/tarayicisiz") < 0) Ac(adres);
        // Blocks in the message loop until Exit. Stopping the listener afterwards makes GetContext
        // throw, which ends Dinle.
        Tepsi();
        try { dinleyici.Stop(); } catch { }
    }

    // kaynaklar[0] = Belgeler, sonrakiler kaynaklar.txt'den
    static List<string> Kaynaklar()
    {
        List<string> kaynaklar = new List<string> { "Belgeler" };
        string txt = Path.Combine(KOK, "kaynaklar.txt");
        if (File.Exists(txt))
            foreach (string s in File.ReadAllLines(txt, Encoding.UTF8))
            {
                // Blank lines and lines starting with # are ignored, and a leading BOM character
                // is removed so it cannot glue onto the first path.
                string t = s.Trim().TrimStart('\uFEFF');
                if (t.Length > 0 && !t.StartsWith("#")) kaynaklar.Add(t);
            }
        var r = new List<string>();
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string c in kaynaklar)
        {
            string yol;
            // The trailing separator is trimmed so the prefix test in Coz works. Paths are
            // compared case-insensitively, so the same folder listed twice is kept once. Index k
            // in requests means a position in this list, so reordering kaynaklar.txt changes which
            // folder a k refers to.
            try { yol = Path.GetFullPath(Path.IsPathRooted(c) ? c : Path.Combine(KOK, c)).TrimEnd(Path.DirectorySeparatorChar); }
            catch { continue; }
            if (gorulen.Add(yol)) r.Add(yol);
        }
        return r;
    }

    // k=kaynak dizini, y=göreli yol; YALNIZCA kaynak dizini içindeki dosyalar
    static string Coz(HttpListenerRequest q)
    {
        int ki;
        // Returns null when k is missing or not a number, or out of range. Example: k=1&y=a/b.pdf
        // resolves to the second source folder plus \a\b.pdf.
        if (!int.TryParse(Sorgu(q, "k"), out ki)) return null;
        // Sources are reread from kaynaklar.txt on every request, so edits take effect without a
        // restart.
        List<string> kaynaklar = Kaynaklar();
        if (ki < 0 || ki >= kaynaklar.Count) return null;
        // A missing y means the folder itself, which the prefix test below rejects.
        string rel = Sorgu(q, "y") ?? "";
        string dizin = kaynaklar[ki];
        string tam;
        try { tam = Path.GetFullPath(Path.Combine(dizin, rel.Replace('/', Path.DirectorySeparatorChar))); }
        catch { return null; }
        // GetFullPath has already resolved any ".." in y, so this prefix test keeps the result
        // inside the source folder. The added separator also rejects sibling folders and the folder
        // itself: with dizin C:\A\Belgeler, "../x" and C:\A\BelgelerX\f both fail.
        if (!tam.StartsWith(dizin + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
        // Both files and folders pass; file-only callers check File.Exists again.
        if (!File.Exists(tam) && !Directory.Exists(tam)) return null;
        return tam;
    }

    /// <summary>
    /// Parses the raw query by hand, unescaping names and values and turning + into a space. The
    /// first matching pair wins, and a key without "=" gives "" rather than null, so flags like
    /// ?kisa can be detected. Example: for "?k=0&amp;y=a%2Fb+c", y gives "a/b c".
    /// </summary>
    static string Sorgu(HttpListenerRequest q, string ad)
    {
        string s = q.Url.Query.TrimStart('?');
        foreach (string parca in s.Split('&'))
        {
            int e = parca.IndexOf('=');
            string ds = e < 0 ? parca : parca.Substring(0, e);
            if (Uri.UnescapeDataString(ds.Replace('+', ' ')) == ad)
                return e < 0 ? "" : Uri.UnescapeDataString(parca.Substring(e + 1).Replace('+', ' '));
        }
        return null;
    }

    static bool ZatenCalisiyor(string adres)
    {
        try
        {
            // Asks for the short status with a 700 ms timeout. Any error or timeout counts as "not
            // running".
            var istek = (HttpWebRequest)WebRequest.Create(adres + "api/durum?kisa");
            istek.Timeout = 700;
            using (var tepki = istek.GetResponse())
            using (var r = new StreamReader(tepki.GetResponseStream()))
            {
                string metin = r.ReadToEnd();
                // A match needs the app marker and the same kok, escaped the way Isle writes it.
                // An instance from another folder on this port therefore returns false; binding
                // then fails and the next port is tried.
                return metin.Contains("\"arsiv\"") && metin.Contains("\"kok\":" + JsonMetin(KOK));
            }
        }
        catch { return false; }
    }

    static void Ac(string adres, string sayfa = HTML)
    {
        // UseShellExecute hands the URL to the default browser.
        try { Process.Start(new ProcessStartInfo(adres + sayfa) { UseShellExecute = true }); }
        catch (Exception ex)
        { MessageBox.Show(M("Tarayıcı açılamadı: ", "Could not open the browser: ", "Browser konnte nicht geöffnet werden: ", "Impossible d'ouvrir le navigateur : ", "No se pudo abrir el navegador: ") + ex.Message, Ad); }
    }

    static string PythonBul()
    {
        // Only the bundled interpreter is used; null when it is missing.
        string py = Path.Combine(KOK, "_arac", "python", "python.exe");
        return File.Exists(py) ? py : null;
    }

    static ProcessStartInfo PyBilgi(string arg)
    {
        // Python's -I flag runs the script isolated from user environment variables and site
        // packages. All three streams are redirected as UTF-8, so every caller must close or write
        // stdin and drain both outputs.
        return new ProcessStartInfo(PythonBul(), "-I " + arg)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = KOK,
            RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
    }

    static bool DizinlemeBaslat(string parola)
    {
        // The check and the setting of dizinleniyor happen under one lock, so two requests cannot
        // start two runs. The method returns true when a run is already active without starting
        // another, and false only when the interpreter or script is missing.
        lock (gunlukMetin)
        {
            if (dizinleniyor) return true;
            gunlukMetin.Clear();
            string betik = Path.Combine(KOK, "_arac", "dizinle.py");
            if (PythonBul() == null || !File.Exists(betik))
            {
                gunlukMetin.AppendLine("HATA: _arac klasörü eksik.");
                sonKod = -1;
                return false;
            }
            dizinleniyor = true; sonKod = 0;
            new Thread(delegate()
            {
                try
                {
                    using (var p = Process.Start(PyBilgi("\"" + betik + "\"")))
                    {
                        // The password goes to stdin as one BOM-free UTF-8 line, then stdin is
                        // closed so the script sees end of input; it never appears on the command
                        // line.
                        var w = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
                        w.Write(parola + "\n"); w.Flush(); w.Close();
                        // Stderr arrives asynchronously while stdout is read line by line on this
                        // thread. Both go into the same log in arrival order.
                        p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (gunlukMetin) gunlukMetin.AppendLine(e.Data); };
                        p.BeginErrorReadLine();
                        string satir;
                        while ((satir = p.StandardOutput.ReadLine()) != null)
                            lock (gunlukMetin) gunlukMetin.AppendLine(satir);
                        p.WaitForExit();
                        // sonKod is set only after exit, and the finally below clears the busy
                        // flag even when the run fails.
                        sonKod = p.ExitCode;
                    }
                }
                catch (Exception ex) { lock (gunlukMetin) gunlukMetin.AppendLine("HATA: " + ex.Message); sonKod = -1; }
                finally { dizinleniyor = false; }
            }) { IsBackground = true }.Start();
            return true;
        }
    }

    static string SonSatirlar(int n)
    {
        lock (gunlukMetin)
        {
            string[] s = gunlukMetin.ToString().Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join("\n", s.Skip(Math.Max(0, s.Length - n)));
        }
    }

    static string JsonMetin(string s)
    {
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 0x20) b.AppendFormat("\\u{0:x4}", (int)c);
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    static void Tepsi()
    {
        // Runs the tray icon's message loop on the STA main thread and returns only after Exit
        // calls ExitThread.
        var menu = new ContextMenuStrip();
        Icon ik; try { ik = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { ik = SystemIcons.Application; }
        var tepsi = new NotifyIcon { Icon = ik, Text = Ad + M(" – çalışıyor", " – running", " – läuft", " – en cours", " – en marcha"), Visible = true, ContextMenuStrip = menu };
        // The bold item marks the same action a left click on the icon performs.
        var ac = menu.Items.Add(M("Tarayıcıda aç", "Open in browser", "Im Browser öffnen", "Ouvrir dans le navigateur", "Abrir en el navegador")); ac.Font = new Font(ac.Font, FontStyle.Bold); ac.Click += delegate { Ac(adres); };
        menu.Items.Add(M("Klasörü aç", "Open folder", "Ordner öffnen", "Ouvrir le dossier", "Abrir carpeta"), null, delegate { Process.Start("explorer.exe", "\"" + KOK + "\""); });
        menu.Items.Add(M("Kullanım kılavuzu", "User guide", "Anleitung", "Guide d'utilisation", "Guía de uso"), null, delegate { Ac(adres, "Kullanim_Kilavuzu.html"); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(M("Kapat", "Exit", "Beenden", "Quitter", "Salir"), null, delegate { tepsi.Visible = false; Application.ExitThread(); });
        tepsi.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) Ac(adres); };
        Application.ApplicationExit += delegate { tepsi.Visible = false; };
        Application.Run();
    }

    // ---------------- HTTP ----------------
    static void Dinle()
    {
        while (dinleyici.IsListening)
        {
            HttpListenerContext c;
            try { c = dinleyici.GetContext(); } catch { break; }
            // Each request runs on a pool thread, so a slow PDF render or a long change check does
            // not stall accepting. On an exception the client gets a 500 with the message; if
            // writing that also fails, the connection is aborted.
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try { Isle(c); }
                catch (Exception ex)
                {
                    try { Yaz(c.Response, 500, "text/plain; charset=utf-8", "Hata: " + ex.Message); }
                    catch { try { c.Response.Abort(); } catch { } }
                }
            });
        }
    }

    /// <summary>
    /// Sends the whole body with an exact length, then closes the output stream, which ends the
    /// response. Nothing can be written after it.
    /// </summary>
    static void Yaz(HttpListenerResponse r, int kod, string tip, string metin)
    {
        byte[] b = Encoding.UTF8.GetBytes(metin);
        r.StatusCode = kod; r.ContentType = tip; r.ContentLength64 = b.Length;
        r.OutputStream.Write(b, 0, b.Length);
        r.OutputStream.Close();
    }

    static string Govde(HttpListenerRequest q)
    {
        using (var r = new StreamReader(q.InputStream, Encoding.UTF8)) return r.ReadToEnd();
    }

    static void Isle(HttpListenerContext c)
    {
        HttpListenerRequest q = c.Request;
        HttpListenerResponse r = c.Response;
        // no-store makes the browser refetch the page after each save and never reuse API answers.
        r.Headers["Cache-Control"] = "no-store";
        r.Headers["X-Content-Type-Options"] = "nosniff";
        // The path is unescaped before comparison, so a percent-encoded request matches its plain
        // form.
        string yol = Uri.UnescapeDataString(q.Url.AbsolutePath);
        bool yaz = q.HttpMethod == "POST";

        string konak = (q.Headers["Host"] ?? "").ToLowerInvariant();
        if (konak + "/" != adres.Substring(7).ToLowerInvariant() &&
            konak + "/" != adres.Substring(7).Replace("localhost", "127.0.0.1")) { Yaz(r, 403, "text/plain", "izin yok"); return; }
        if (yaz)
        {
            // A POST without an Origin header passes. One with an Origin must equal the bound
            // address exactly, case-sensitive, apart from a trailing slash.
            string koken = q.Headers["Origin"];
            if (koken != null && koken.TrimEnd('/') + "/" != adres) { Yaz(r, 403, "text/plain", "izin yok"); return; }
        }

        if (yol == "/api/durum")
        {
            // With ?kisa the per-folder file counts are skipped and the source list is sent empty.
            // Otherwise counting stops at 100000 files per folder, and an unreadable folder
            // reports 0.
            List<string> kaynaklar = Kaynaklar();
            string liste = string.Join(",", kaynaklar.Select(delegate(string k)
            {
                int n = 0;
                if (Directory.Exists(k) && Sorgu(q, "kisa") == null) try { n = Directory.EnumerateFiles(k, "*", SearchOption.AllDirectories).Take(100000).Count(); } catch { }
                return "{\"ad\":" + JsonMetin(Path.GetFileName(k)) + ",\"yol\":" + JsonMetin(k) + ",\"dosya\":" + n + "}";
            }));
            string kisa = Sorgu(q, "kisa") != null ? "" : liste;
            Yaz(r, 200, "application/json; charset=utf-8",
                "{\"ok\":true,\"app\":\"arsiv\",\"kok\":" + JsonMetin(KOK) + ",\"dizinleniyor\":" + (dizinleniyor ? "true" : "false") +
                ",\"kod\":" + sonKod + ",\"kaynaklar\":[" + kisa + "],\"gunluk\":" + JsonMetin(SonSatirlar(12)) + "}");
            return;
        }
        if (yol == "/api/dizinle" && yaz)
        {
            // The body is the password. Only surrounding CR and LF are trimmed, and anything
            // shorter than 4 characters is refused with 400.
            string pr = Govde(q).Trim('\r', '\n');
            if (pr.Length < 4) { Yaz(r, 400, "text/plain; charset=utf-8", "Parola çok kısa."); return; }
            bool ok = DizinlemeBaslat(pr);
            // A 200 also covers the case where a run was already active.
            Yaz(r, ok ? 200 : 500, "application/json; charset=utf-8", "{\"ok\":" + (ok ? "true" : "false") + "}");
            return;
        }
        if (yol == "/api/kontrol" && yaz)
        {
            // Runs the script with --kontrol synchronously and passes its output through only if
            // it starts with "{". While indexing runs, or without Python, the default answer is
            // sent.
            string cikti = "{\"degisti\":false}";
            if (PythonBul() != null && !dizinleniyor)
            {
                using (var p = Process.Start(PyBilgi("\"" + Path.Combine(KOK, "_arac", "dizinle.py") + "\" --kontrol")))
                {
                    p.StandardInput.Close();
                    // Stderr is drained in the background so a script that writes much to it
                    // cannot fill the pipe and block.
                    p.BeginErrorReadLine();
                    string cevap = p.StandardOutput.ReadToEnd();
                    // ReadToEnd has already waited for stdout to close; this waits at most two
                    // more minutes for the exit itself.
                    p.WaitForExit(120000);
                    if (cevap.Trim().StartsWith("{")) cikti = cevap.Trim();
                }
            }
            Yaz(r, 200, "application/json; charset=utf-8", cikti);
            return;
        }
        if (yol == "/api/kapat" && yaz)
        {
            // Shutdown is refused with 409 while indexing runs.
            if (dizinleniyor) { Yaz(r, 409, "application/json", "{\"ok\":false}"); return; }
            Yaz(r, 200, "application/json", "{\"ok\":true}");
            new Thread(delegate()
            {
                // The pause lets the response reach the browser, and the empty lock waits out any
                // save in progress.
                Thread.Sleep(400);
                lock (kilit) { }
                Environment.Exit(0);
            }) { IsBackground = true }.Start();
            return;
        }
        if (yol == "/api/kaydet" && yaz)
        {
            string govde = Govde(q).Trim();
            // Only a shallow shape check is made: braces at both ends and a "mac" key somewhere.
            if (!govde.StartsWith("{") || !govde.EndsWith("}") || !govde.Contains("\"mac\"")) { Yaz(r, 400, "text/plain", "geçersiz veri"); return; }
            // Escaping every "<" keeps any "</script>" in the data from ending the block early,
            // while the text stays valid JSON.
            govde = govde.Replace("<", "\\u003c");
            lock (kilit)
            {
                string dosya = Path.Combine(KOK, HTML);
                string mevcut = File.ReadAllText(dosya, Encoding.UTF8);
                int bas = mevcut.IndexOf(AC, StringComparison.Ordinal);
                int son = bas < 0 ? -1 : mevcut.IndexOf("</script>", bas, StringComparison.Ordinal);
                if (bas < 0 || son < 0) { Yaz(r, 500, "text/plain", "HTML yapısı okunamadı"); return; }
                // Everything outside the tag's content, including the </script> itself, is kept as
                // it was.
                string yeni = mevcut.Substring(0, bas + AC.Length) + govde + mevcut.Substring(son);
                // The new page is written to a temp file, then File.Replace swaps it in and keeps
                // the previous page as the backup. The old backup is deleted first, so one backup
                // remains.
                string gecici = dosya + ".tmp";
                File.WriteAllText(gecici, yeni, new UTF8Encoding(false));
                string yedek = Path.Combine(KOK, "_arac", "Arsiv.yedek.html");
                if (File.Exists(yedek)) File.Delete(yedek);
                File.Replace(gecici, dosya, yedek);
            }
            Yaz(r, 200, "application/json", "{\"ok\":true}");
            return;
        }
        if (yol == "/api/dosya")
        {
            string tam = Coz(q);
            if (tam == null || !File.Exists(tam))
            { Yaz(r, 404, "text/plain; charset=utf-8", M("Dosya bulunamadı (taşınmış ya da silinmiş olabilir). Arşivi güncelleyin.", "File not found (it may have been moved or deleted). Update the archive.", "Datei nicht gefunden (evtl. verschoben oder gelöscht). Aktualisieren Sie das Archiv.", "Fichier introuvable (déplacé ou supprimé ?). Mettez l'archive à jour.", "Archivo no encontrado (puede haberse movido o eliminado). Actualice el archivo.")); return; }
            Dosya(q, r, tam);
            return;
        }
        // Only POST is acted on; a GET falls through and ends in the 404 of the static branch.
        // /api/ac opens the target with its associated program, while /api/klasor opens Explorer
        // with the file selected, or the folder itself.
        if (yol == "/api/ac" || yol == "/api/klasor")
        {
            if (yaz)
            {
                string tam = Coz(q);
                if (tam == null) { Yaz(r, 404, "text/plain; charset=utf-8", "bulunamadı"); return; }
                if (yol == "/api/ac") Process.Start(new ProcessStartInfo(tam) { UseShellExecute = true });
                else if (File.Exists(tam)) Process.Start("explorer.exe", "/select,\"" + tam + "\"");
                else Process.Start("explorer.exe", "\"" + tam + "\"");
                Yaz(r, 200, "application/json", "{\"ok\":true}");
                return;
            }
        }
        if (yol == "/api/kucuk")
        {
            string tam = Coz(q);
            if (tam == null || !File.Exists(tam)) { Yaz(r, 404, "text/plain", "yok"); return; }
            // Width defaults to 300 and is clamped to 64..1200, so w=5000 gives 1200 and w=10
            // gives 64.
            int w; if (!int.TryParse(Sorgu(q, "w"), out w)) w = 300;
            w = Math.Max(64, Math.Min(1200, w));
            // At most three thumbnails or PDF pages render at once; further requests wait here.
            cizici.Wait();
            try
            {
                using (var fs = new FileStream(tam, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image g = Image.FromStream(fs, false, false))
                {
                    // Height keeps the aspect ratio, computed in long arithmetic. A 4000x3000
                    // image at w=300 gives 300x225, while a 200x100 image keeps its own 200x100.
                    int h = Math.Max(1, (int)((long)g.Height * w / Math.Max(1, g.Width)));
                    if (g.Width < w) { w = g.Width; h = g.Height; }   // asla büyütme
                    using (Bitmap b = new Bitmap(w, h))
                    using (Graphics gr = Graphics.FromImage(b))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        // A white background makes transparent areas white in the JPEG.
                        gr.Clear(Color.White);
                        gr.DrawImage(g, 0, 0, w, h);
                        ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(e => e.MimeType == "image/jpeg");
                        EncoderParameters ep = new EncoderParameters(1);
                        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 82L);
                        b.Save(ms, jpeg, ep);
                        byte[] v = ms.ToArray();
                        r.ContentType = "image/jpeg"; r.ContentLength64 = v.Length;
                        r.OutputStream.Write(v, 0, v.Length); r.OutputStream.Close();
                    }
                }
            }
            catch { Yaz(r, 415, "text/plain", "resim okunamadı"); }
            finally { cizici.Release(); }
            return;
        }
        if (yol == "/api/sayfa")
        {
            string tam = Coz(q);
            int sayfa;
            // Requires a .pdf path and a numeric p, which is passed to sayfa.py unchanged.
            if (tam == null || !tam.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || !int.TryParse(Sorgu(q, "p"), out sayfa))
            { Yaz(r, 404, "text/plain", "yok"); return; }
            // Width defaults to 1100 and is clamped to 200..2000.
            int w; if (!int.TryParse(Sorgu(q, "w"), out w)) w = 1100;
            w = Math.Max(200, Math.Min(2000, w));
            // A unique temp PNG per request, deleted in the finally block.
            string gecici = Path.Combine(Path.GetTempPath(), "arsiv_" + Guid.NewGuid().ToString("N") + ".png");
            cizici.Wait();
            try
            {
                using (var pr = Process.Start(PyBilgi("\"" + Path.Combine(KOK, "_arac", "sayfa.py") + "\" \"" + tam + "\" " + sayfa + " \"" + gecici + "\" " + w)))
                {
                    // Both pipes are drained so the child cannot block on them. A child still
                    // running after 60 s is killed and its partial image dropped.
                    pr.StandardInput.Close(); pr.BeginOutputReadLine(); pr.BeginErrorReadLine();
                    if (!pr.WaitForExit(60000)) try { pr.Kill(); pr.WaitForExit(); File.Delete(gecici); } catch { }
                }
                // Success is judged only by whether the PNG exists, not by the script's exit code.
                if (!File.Exists(gecici)) { Yaz(r, 500, "text/plain", "sayfa üretilemedi"); return; }
                byte[] v = File.ReadAllBytes(gecici);
                r.ContentType = "image/png"; r.ContentLength64 = v.Length;
                r.OutputStream.Write(v, 0, v.Length); r.OutputStream.Close();
            }
            finally { cizici.Release(); try { File.Delete(gecici); } catch { } }
            return;
        }
        // Outside /api only the two HTML pages in KOK are served; every other path gets 404.
        if (yol == "/") yol = "/" + HTML;
        string ad = yol.TrimStart('/');
        if (ad != HTML && ad != "Kullanim_Kilavuzu.html") { Yaz(r, 404, "text/plain", "bulunamadı"); return; }
        Dosya(q, r, Path.Combine(KOK, ad));
    }

    // ---------------- dosya akıtma (aralık/RANGE + HEAD) ----------------
    static string Mime(string f)
    {
        // Unknown extensions are sent as a download type.
        switch (Path.GetExtension(f).ToLowerInvariant())
        {
            case ".html": case ".htm": return "text/html; charset=utf-8";
            case ".pdf": return "application/pdf";
            case ".png": return "image/png";
            case ".jpg": case ".jpeg": return "image/jpeg";
            case ".gif": return "image/gif";
            case ".bmp": return "image/bmp";
            case ".webp": return "image/webp";
            case ".txt": case ".md": case ".csv": return "text/plain; charset=utf-8";
            case ".mp4": case ".m4v": return "video/mp4";
            case ".webm": return "video/webm";
            case ".mp3": return "audio/mpeg";
            default: return "application/octet-stream";
        }
    }

    static void Dosya(HttpListenerRequest q, HttpListenerResponse r, string f)
    {
        using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // Without a Range header the whole file is sent with status 200.
            long uzun = fs.Length, bas = 0, son = uzun - 1;
            r.ContentType = Mime(f);
            r.Headers["Accept-Ranges"] = "bytes";
            string aralik = q.Headers["Range"];
            // Only the first range of a list is used. For a 1000-byte file, bytes=100-199 sends
            // 100..199; bytes=900- and bytes=-100 both send 900..999; an end past the file is cut
            // to 999; bytes=1000- gets 416.
            if (aralik != null && aralik.StartsWith("bytes="))
            {
                string ic = aralik.Substring(6).Split(',')[0];
                string[] p = ic.Split('-');
                if (p[0].Length > 0) { bas = long.Parse(p[0]); if (p.Length > 1 && p[1].Length > 0) son = Math.Min(long.Parse(p[1]), uzun - 1); }
                else if (p.Length > 1 && p[1].Length > 0) bas = Math.Max(0, uzun - long.Parse(p[1]));
                if (bas > son || bas >= uzun) { r.StatusCode = 416; r.Headers["Content-Range"] = "bytes */" + uzun; r.Close(); return; }
                r.StatusCode = 206;
                r.Headers["Content-Range"] = "bytes " + bas + "-" + son + "/" + uzun;
            }
            long kalan = son - bas + 1;
            r.ContentLength64 = kalan;
            // HEAD gets the headers and length but no body.
            if (q.HttpMethod == "HEAD") { r.Close(); return; }
            fs.Seek(bas, SeekOrigin.Begin);
            byte[] tampon = new byte[256 * 1024];
            try
            {
                while (kalan > 0)
                {
                    // Copies in 256 KiB chunks and stops early if the file ends sooner than
                    // expected.
                    int n = fs.Read(tampon, 0, (int)Math.Min(tampon.Length, kalan));
                    if (n <= 0) break;
                    r.OutputStream.Write(tampon, 0, n);
                    kalan -= n;
                }
                r.OutputStream.Close();
            }
            catch (HttpListenerException) { /* tarayıcı vazgeçti (araması/kaydırması) — normal */ }
        }
    }
    /// <summary>
    /// Shared by the thumbnail and PDF page handlers in Isle to cap concurrent renders at three.
    /// </summary>
    static readonly SemaphoreSlim cizici = new SemaphoreSlim(3);
}
