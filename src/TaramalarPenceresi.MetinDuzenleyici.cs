/*
 * Runs a text editor, hosted in a web view, that takes over the form's centre while open, and also
 * shows the shortcut and about dialogs. Opening hides the side columns and builds page images and
 * saved fields on a worker task, then sends the pages to the editor on the UI thread in a "yukle"
 * frame tagged with a generation number. Each open and close increments mdNesil, so a worker
 * result that arrives for an older generation is discarded. Edits arrive as messages, are stored
 * per page and mark the session dirty. A 2-second timer or a session switch writes the fields back
 * to the record's folder, and a per-session write number stops an older write from replacing a
 * newer one. While the editor has focus, its keys are routed to menus, print and close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace SeldeTor {
    sealed partial class TaramalarPenceresi : Form {
        /// <summary>
        /// Shows the shortcut table in a modal dialog. The F2 row takes its text from
        /// YenidenAdlandirMetni. The using block disposes the dialog after ShowDialog returns.
        /// </summary>
        private void KisayollariGoster() {
            using (MenuBilgiPenceresi pencere = new MenuBilgiPenceresi("Klavye kısayolları", null, new string[,] {
                { "Enter · Ctrl+P", "Yazdır" },
                { "Ctrl+S", "PDF kaydet" },
                { "Ctrl+O", "PDF aç…" },
                { "Ctrl+V", "Yapıştır (Belge ekle)" },
                { "Delete", "Kaydı sil" },
                { "F2", YenidenAdlandirMetni },
                { "Ctrl+Z · Ctrl+Y", "Geri al · Yinele" },
                { "R", "Döndür 90°" },
                { "K · S · E · F", "Kimlik çerçevesi · Serbest kırp · Köşeden düzelt · Serbest seç" },
                { "Ctrl+A · Ctrl+tık", "Sayfadaki belgeleri seç · seçime ekle" },
                { "Ctrl++ · Ctrl+-", "Yakınlaştır · Uzaklaştır" },
                { "Ctrl+0", "Gerçek boyut %100" },
                { "PgUp · PgDn", "Önceki sayfa · Sonraki sayfa" },
                { "↑ ↓", "Önceki kayıt · Sonraki kayıt" },
                { "Ctrl+Tab · Ctrl+Shift+Tab", "Sonraki sekme · Önceki sekme" },
                { "Ctrl+W", "Sekmeyi kapat" },
                { "Ctrl+1…8 · Ctrl+9", "O sekmeye git · Son sekme" },
                { "F1", "SeldeTor yardım merkezi" },
                { "Ctrl+Shift+K", "Taramalar’ı aç (her programda)" },
                { "Alt", "Menü çubuğu" },
                { "Esc", "Kapat" } }))
                pencere.ShowDialog(this);
        }
        /// <summary>
        /// Modal about dialog with a single version row.
        /// </summary>
        private void HakkindaGoster() {
            using (MenuBilgiPenceresi pencere = new MenuBilgiPenceresi("SeldeTor hakkında", "SeldeTor", new string[,] { { "Sürüm", "0.10.71" } }))
                pencere.ShowDialog(this);
        }
        /// <summary>
        /// Disposes every drop-down in menuAcilirlari, then empties that list and menuIsaretleri so
        /// neither keeps references to disposed drop-downs.
        /// </summary>
        private void MenuCubuguKapat() {
            foreach (ToolStripDropDown acilir in menuAcilirlari) acilir.Dispose();
            menuAcilirlari.Clear();
            menuIsaretleri.Clear();
        }
        /// <summary>
        /// Uses the same conditions that MetinDuzenleyiciAc checks before opening: a selected
        /// record, isVar false, the record ready, and the editor view usable.
        /// </summary>
        private bool MdOlur() {
            TaramaKaydi secili = liste.SeciliKayit;
            return secili != null && !isVar && HazirMi(secili) && DuzenleyiciGorunumu.Kullanilabilir();
        }
        /// <summary>
        /// Does nothing when there is no selection, isVar is set or the record is not ready. When
        /// the view cannot be used, it only shows the WebView2 message.
        /// </summary>
        private void MetinDuzenleyiciAc() {
            TaramaKaydi kayit = liste.SeciliKayit;
            if (kayit == null || isVar || !HazirMi(kayit)) return;
            if (!DuzenleyiciGorunumu.Kullanilabilir()) {
                Durum(MdWebView2YokMetni, Tasarim.ER);
                return;
            }
            // Any open tool is closed before the editor takes over the centre area.
            if (arac != null) AracKapat();
            // The panel, the view and all their handlers are created only on the first open and
            // reused afterwards, so the handlers are attached once.
            if (mdPanel == null) {
                mdPanel = new Panel { Dock = DockStyle.Fill, BackColor = Tasarim.BG, Visible = false };
                orta.Controls.Add(mdPanel);
                md = new DuzenleyiciGorunumu(mdPanel, Path.Combine(Ayarlar.Klasor, "webview2"));
                md.IletiGeldi += MdIleti;
                md.TusIste = MdTus;
                if (menuCubugu != null) {
                    foreach (ToolStripItem item in menuCubugu.Items) {
                        ToolStripMenuItem ust = item as ToolStripMenuItem;
                        if (ust == null || ust.DropDown == null) continue;
                        ToolStripDropDown acilir = ust.DropDown;
                        // When a menu drop-down is closed from the keyboard, focus is handed back
                        // to the editor through MdOdakGeri.
                        acilir.Closed += (s, e) => {
                            if (e.CloseReason == ToolStripDropDownCloseReason.Keyboard) MdOdakGeri();
                        };
                    }
                }
                // If the view reports that it broke, the WebView2 message is shown and the editor
                // is closed.
                md.Bozuldu += (neden) => {
                    Durum(MdWebView2YokMetni, Tasarim.ER);
                    MetinDuzenleyiciKapat();
                };
            }
            mdAcik = true;
            mdKayit = kayit.Kimlik;
            int nesil = ++mdNesil;
            solSutun.Visible = false; sagSutun.Visible = false; ust.Visible = false;
            if (sekmeSeridi != null) sekmeSeridi.Visible = false;
            mdPanel.Visible = true; mdPanel.BringToFront();
            md.Baslat(); MdTemaYolla(); md.Odakla();
            // The previous pages' images are released before new ones are built.
            MdSayfalariBirak();
            Durum("Metin düzenleyici: sayfalar hazırlanıyor…", Tasarim.TX2);
            // The record's values are captured on the UI thread so the worker task reads copies
            // rather than the record.
            string klasor = kayit.Klasor, ad = kayit.Ad ?? "";
            System.Collections.Generic.HashSet<int> cikarilan = MdBaskiDisi(kayit.Kimlik);
            SigdirSonuc yerlesim = MdYerlesim();
            MdOturumKapat();
            if (mdKapanan != null && mdKapanan.Kirli) MdKaydet(mdKapanan, true);
            System.Threading.Tasks.Task.Run(() => {
                System.Collections.Generic.List<MdSayfa> yeni = new System.Collections.Generic.List<MdSayfa>();
                System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> veri =
                    new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                Exception hata = null;
                System.Collections.Generic.Dictionary<string, MetinKayitSayfasi> kayitli = null;
                bool okunamadi = false;
                try {
                    try {
                        kayitli = MetinDuzenleyiciKayit.Oku(klasor);
                    } catch (Exception) {
                        okunamadi = true;
                    }
                    if (kayitli == null) kayitli = new System.Collections.Generic.Dictionary<string, MetinKayitSayfasi>();
                    TaramaIcerigi icerik = KopyaCikti.Oku(klasor);
                    // Pages come in print order with excluded items removed, arranged by the
                    // copied layout from MdYerlesim.
                    foreach (MetinSayfasi ms in MetinAraclariVeri.YerlesimSirasi(MetinAraclariVeri.BaskiSayfalari(icerik, cikarilan), yerlesim)) {
                        MdSayfa m = new MdSayfa();
                        m.Sayfa = ms;
                        m.Gorsel = SayfaGorseli(icerik, ms.Bilgi);
                        int yon = ms.Donus == 90 || ms.Donus == 270 ? MetinAraclariVeri.GosterimYonu(ms.Donus, MetinAraclariVeri.YatayYaziOrani(m.Gorsel)) : ms.Donus;
                        Dondur(m.Gorsel, yon);
                        if (yon != ms.Donus && ms.Mm > 0) ms.Mm = 0;
                        m.G = m.Gorsel.Width; m.Y = m.Gorsel.Height; m.Yon = yon;
                        // Pages without Bilgi get a null key, so they are neither restored from
                        // nor written to the saved file.
                        m.Anahtar = ms.Bilgi == null ? null
                            : MetinDuzenleyiciKayit.Anahtar(ms.Bilgi.Dosya, ms.Oge, ms.Sira);
                        yeni.Add(m);
                        // Page description for the editor: number, name, JPEG data URL, pixel
                        // size, restored fields, initial status "okunuyor", and width in
                        // millimetres rounded to two decimals.
                        Dictionary<string, object> js = new Dictionary<string, object>();
                        js["no"] = ms.No; js["ad"] = ms.Ad;
                        js["gorsel"] = MdGorselUrl(m.Gorsel);
                        js["g"] = m.Gorsel.Width; js["y"] = m.Gorsel.Height;
                        js["alanlar"] = MdKayittanKur(m, kayitli);
                        js["durum"] = "okunuyor";
                        js["mm"] = Math.Round(ms.Mm > 0 ? ms.Mm : MetinAraclariVeri.GenislikMm(icerik.Ogeler[ms.Oge], m.G, m.Y), 2);
                        veri.Add(js);
                    }
                } catch (Exception ex) { hata = ex; }
                // The first callback handles the result on the UI thread; the second only disposes
                // the images built by the worker.
                Don(() => {
                    // A closed form, a closed editor or a newer open all make this result stale,
                    // so its images are disposed and nothing is shown.
                    if (kapandi || !mdAcik || nesil != mdNesil) {
                        foreach (MdSayfa sizan in yeni) if (sizan.Gorsel != null) sizan.Gorsel.Dispose();
                        return;
                    }
                    // A failure anywhere in building the pages closes the editor with a short
                    // reason.
                    if (hata != null) {
                        Durum("Metin düzenleyici açılamadı: " + KisaNeden(hata), Tasarim.ER);
                        MetinDuzenleyiciKapat();
                        return;
                    }
                    mdSayfalar.AddRange(yeni);
                    MdOturum oturum = new MdOturum();
                    oturum.No = nesil;
                    oturum.Klasor = okunamadi ? null : klasor;   // okunamadıysa üstüne yazılmaz
                    oturum.Sayfalar = yeni;
                    // Eski holds the saved entries that were not restored to a page, because
                    // MdKayittanKur removes each entry it uses. MdKaydet starts from these.
                    oturum.Eski = kayitli;
                    mdOturum = oturum;
                    Dictionary<string, object> cerceve = new Dictionary<string, object>();
                    cerceve["t"] = "yukle"; cerceve["dil"] = "Türkçe"; cerceve["sayfalar"] = veri;
                    cerceve["oturum"] = nesil;   // yanıt geldiğinde hangi oturuma ait olduğu burada anlaşılır
                    cerceve["kayit"] = new Dictionary<string, object> { { "ad", ad } };
                    md.Yolla(cerceve);
                    Durum("", Tasarim.TX2);
                    // A copy of the list is passed, so clearing mdSayfalar later does not change
                    // the list being read.
                    MdSayfalariOku(new System.Collections.Generic.List<MdSayfa>(mdSayfalar));
                }, () => {
                    // Elden çıkarma başladıysa gelenler artık kimsenin değil; sızdırmayalım.
                    foreach (MdSayfa sizan in yeni) if (sizan.Gorsel != null) sizan.Gorsel.Dispose();
                });
            });
        }
        /// <summary>
        /// Checks every 400 ms until the selected record is ready, then opens the editor. After 150
        /// unsuccessful ticks, about 60 seconds, it stops polling and still opens if a record is
        /// selected.
        /// </summary>
        internal void OnizlemeMetinDuzenleyici() {
            System.Windows.Forms.Timer bekle = new System.Windows.Forms.Timer();
            int deneme = 0;
            bekle.Interval = 400;
            bekle.Tick += (s, e) => {
                TaramaKaydi kayit = liste.SeciliKayit;
                if (kayit != null && HazirMi(kayit)) {
                    bekle.Stop();
                    MetinDuzenleyiciyiHazirdaAc(kayit);
                } else if (++deneme > 150) {
                    bekle.Stop();
                    if (kayit != null) MetinDuzenleyiciyiHazirdaAc(kayit);
                }
            };
            bekle.Start();
        }
        private void MetinDuzenleyiciKapat() {
            // The early return makes a repeated close harmless. Incrementing mdNesil invalidates
            // any worker that is still building pages.
            if (!mdAcik) return;
            mdAcik = false;
            mdNesil++;
            MdOturumKapat();          // ertelenen yazım bir sonraki işlem beklemesin
            if (mdPanel != null) mdPanel.Visible = false;
            solSutun.Visible = true; sagSutun.Visible = true; ust.Visible = true;
            if (sekmeSeridi != null) sekmeSeridi.Visible = true;
            MdSayfalariBirak();
            liste.Focus();
        }
        /// <summary>
        /// Returns an empty list when the page has no key, no saved entry exists, or Uyar rejects
        /// the entry for the page's direction and size. Saved boxes are fractions of the page size:
        /// k = {0.1, 0.2, 0.5, 0.25} on a 2000×3000 image gives a box at (200, 600) of size
        /// 1000×750.
        /// </summary>
        private static System.Collections.Generic.List<object> MdKayittanKur(MdSayfa m, System.Collections.Generic.Dictionary<string, MetinKayitSayfasi> kayitli) {
            System.Collections.Generic.List<object> js = new System.Collections.Generic.List<object>();
            MetinKayitSayfasi kayit;
            if (m.Anahtar == null || kayitli == null || !kayitli.TryGetValue(m.Anahtar, out kayit)
                || !MetinDuzenleyiciKayit.Uyar(kayit, m.Yon, m.G, m.Y)) return js;
            kayitli.Remove(m.Anahtar);   // sayfa başına en çok bir kez kullanılır
            foreach (System.Collections.Generic.Dictionary<string, object> e in kayit.Alanlar) {
                double[] k = (double[])e["kutu"];
                MetinAlani a = new MetinAlani();
                a.Id = (string)e["id"]; a.Tur = (string)e["tur"]; a.Sira = (int)e["sira"];
                a.Okundu = (bool)e["okundu"];
                a.Kutu = new System.Drawing.RectangleF((float)(k[0] * m.G), (float)(k[1] * m.Y),
                                                       (float)(k[2] * m.G), (float)(k[3] * m.Y));
                m.Alanlar.Add(a);
                // For a field that was already read, the saved dictionary without duzA/duzM
                // becomes its ready result in Hazir. Those two values are kept apart in DuzA and
                // DuzM.
                if (a.Okundu) {
                    Dictionary<string, object> d = new Dictionary<string, object>(e);
                    d.Remove("duzA"); d.Remove("duzM");
                    m.Hazir[a.Id] = d;
                    // Yayımlanan düz metin/çeviri sonraki yeniden açılışta alana geri kurulur.
                    object v;
                    if (e.TryGetValue("duzA", out v) && v is string) m.DuzA[a.Id] = (string)v;
                    if (e.TryGetValue("duzM", out v) && v is string) m.DuzM[a.Id] = (string)v;
                }
            }
            MdSiraKur(m);
            // Each field is serialized with duz true, so restored plain texts go to the editor
            // with it.
            foreach (MetinAlani a in m.Alanlar) js.Add(MdAlanJson(m, a, true, null));
            return js;
        }
        /// <summary>
        /// Starts from a copy of the ready result when the field has one, with the current order
        /// set; otherwise it builds the JSON from the field itself. With duz, the stored plain-text
        /// HTML for both modes is added.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> MdAlanJson(MdSayfa m, MetinAlani a, bool duz, string sira) {
            System.Collections.Generic.Dictionary<string, object> hazir;
            bool okumada = m.Hazir.TryGetValue(a.Id, out hazir);
            System.Collections.Generic.Dictionary<string, object> js;
            if (okumada) {
                js = new System.Collections.Generic.Dictionary<string, object>(hazir);
                js["sira"] = a.Sira;
                js.Remove("kelimeler");              // önceki okumadan arta kalmasın
            } else {
                js = MetinAlanlari.Json(a, m.G, m.Y);
            }
            // Metin/konum/sıra değişmediyse önceki parçalanma kullanılır.
            if (sira != null) {
                // Words are produced only for fields that are read or have a ready result. The
                // cached JSON is rebuilt when box, type, order string or ready state changes, or
                // when the reading or paragraph objects are different instances; contents are not
                // compared.
                if (okumada || a.Okundu) {
                    MdKelimeler onceki;
                    if (!m.Kelimeler.TryGetValue(a.Id, out onceki)
                        || onceki.Kutu != a.Kutu || onceki.Tur != a.Tur || onceki.Sira != sira
                        || onceki.Hazir != okumada || !object.ReferenceEquals(onceki.Okuma, m.Okuma)
                        || !object.ReferenceEquals(onceki.Paragraflar, a.Paragraflar)) {
                        onceki = new MdKelimeler();
                        onceki.Kutu = a.Kutu; onceki.Tur = a.Tur; onceki.Sira = sira;
                        onceki.Hazir = okumada; onceki.Okuma = m.Okuma;
                        onceki.Paragraflar = a.Paragraflar;
                        onceki.Json = okumada
                            ? MetinAlanlari.HazirKelimeJson(m.Okuma, a, hazir, sira, m.G, m.Y)
                            : MetinAlanlari.KelimeJson(m.Okuma, a, sira, true, m.G, m.Y);
                        m.Kelimeler[a.Id] = onceki;
                    }
                    if (onceki.Json != null) js["kelimeler"] = onceki.Json;
                }
            }
            string yol;
            if (duz && m.DuzA.TryGetValue(a.Id, out yol)) js["duzA"] = yol;
            if (duz && m.DuzM.TryGetValue(a.Id, out yol)) js["duzM"] = yol;
            return js;
        }
        /// <summary>
        /// Takes the session whose number matches the message's "oturum", either the current one or
        /// the last closed one, and ignores the message otherwise. The page, the field id and kip
        /// "A" or "M" must all match before anything is stored.
        /// </summary>
        private void MdDuzeltme(System.Collections.Generic.Dictionary<string, object> m) {
            object no;
            int nesil = m.TryGetValue("oturum", out no) && no is int ? (int)no : -1;
            MdOturum oturum = mdOturum != null && mdOturum.No == nesil ? mdOturum
                : mdKapanan != null && mdKapanan.No == nesil ? mdKapanan : null;
            if (oturum == null || oturum.Sayfalar == null) return;
            object sno;
            if (!m.TryGetValue("sayfa", out sno) || !(sno is int)) return;
            int sayfa = (int)sno;
            string id = DogrudanYuk.Alan(m, "id"), kip = DogrudanYuk.Alan(m, "kip"), html = DogrudanYuk.Alan(m, "html");
            MdSayfa hedef = oturum.Sayfalar.Find(x => x.Sayfa.No == sayfa);
            if (hedef == null || id == null || (kip != "A" && kip != "M") || !hedef.Alanlar.Exists(a => a.Id == id)) return;
            System.Collections.Generic.Dictionary<string, string> harita = kip == "A" ? hedef.DuzA : hedef.DuzM;
            // A null html or one longer than 2097152 characters removes the stored text instead of
            // saving it.
            if (html == null || html.Length > 2097152) harita.Remove(id); else harita[id] = html;
            MdKirlet(oturum);
        }
        /// <summary>
        /// Each call restarts a 2000 ms one-shot timer, so a burst of edits causes one save 2
        /// seconds after the last edit. The tick saves both the current and the last closed session
        /// in the background.
        /// </summary>
        private void MdKirlet(MdOturum o) {
            if (o == null) return;
            o.Kirli = true;
            if (mdKayitZamani == null) {
                mdKayitZamani = new System.Windows.Forms.Timer();
                mdKayitZamani.Interval = 2000;
                mdKayitZamani.Tick += (s, e) => {
                    mdKayitZamani.Stop();
                    if (kapandi) return;
                    MdKaydet(mdOturum, false);
                    MdKaydet(mdKapanan, false);
                };
            }
            mdKayitZamani.Stop();
            mdKayitZamani.Start();
        }
        // Aynı kayıt aynı oturum kalır; başkasına geçince (oturum değişir değişmez) eskisi kapanır.
        private void MdOturumKapat() {
            // If a different session was already closed, it is flushed now because mdKapanan is
            // about to be replaced. The current session stays reachable as mdKapanan, so late
            // edits for its number are still applied.
            if (mdOturum == null) return;
            if (mdKapanan != null && mdKapanan != mdOturum) MdKaydet(mdKapanan, true);
            mdKapanan = mdOturum;
            mdOturum = null;
            MdKaydet(mdKapanan, true);
        }
        private void MdKapanirken() {
            // The timer is disposed so no tick can run later, then both sessions are written at
            // once.
            if (mdKayitZamani != null) { mdKayitZamani.Stop(); mdKayitZamani.Dispose(); mdKayitZamani = null; }
            MdKaydet(mdKapanan, true);
            MdKaydet(mdOturum, true);
        }
        private void MdKaydet(MdOturum o, bool hemen) {
            if (o == null || !o.Kirli || o.Sayfalar == null) return;
            // Kirli is cleared before the snapshot, so an edit arriving during the write marks the
            // session dirty again.
            o.Kirli = false;
            if (o.Klasor == null) return;   // okunamadı; dosyanın içindekiler kaldığı yerde kalsın
            var hepsi = new System.Collections.Generic.Dictionary<string, MetinKayitSayfasi>();
            // Unrestored saved entries are kept, then every keyed page with at least one field
            // replaces its entry. A restored page whose fields were all deleted was removed from
            // Eski and is skipped here, so it disappears from the file.
            if (o.Eski != null) foreach (System.Collections.Generic.KeyValuePair<string, MetinKayitSayfasi> ek in o.Eski) hepsi[ek.Key] = ek.Value;
            foreach (MdSayfa m in o.Sayfalar) {
                if (m.Anahtar == null || m.Alanlar.Count == 0) continue;
                MetinKayitSayfasi k = new MetinKayitSayfasi(); k.Yon = m.Yon; k.G = m.G; k.Y = m.Y;
                foreach (MetinAlani a in m.Alanlar) k.Alanlar.Add(MdAlanJson(m, a, true, null));
                hepsi[m.Anahtar] = k;
            }
            // Each snapshot gets a higher number. An immediate save writes on the calling thread
            // and reports errors only while the form is open; otherwise the write runs on a
            // worker.
            int no = ++o.YazimNo;
            if (hemen) { MdDosyaYaz(o, no, hepsi, !kapandi); return; }
            System.Threading.Tasks.Task.Run(() => MdDosyaYaz(o, no, hepsi, true));
        }
        private void MdDosyaYaz(MdOturum o, int no, System.Collections.Generic.Dictionary<string, MetinKayitSayfasi> hepsi, bool bildir) {
            string neden = null;
            // The lock on the session orders its writes. A snapshot numbered below Yazilan is
            // dropped: if background snapshot 3 starts after immediate snapshot 4 has written, 3 <
            // 4 and it returns without writing.
            lock (o) {
                if (no < o.Yazilan) return;   // arkadaki eskinin üstüne yazamaz
                o.Yazilan = no;
                try {
                    string json = MetinDuzenleyiciKayit.Json(hepsi);
                    // JSON larger than 4194304 UTF-8 bytes is not written and is reported with
                    // MdSinirMetni.
                    if (json != null && System.Text.Encoding.UTF8.GetByteCount(json) > 4194304) {
                        neden = MdSinirMetni;
                    } else {
                        MetinDuzenleyiciKayit.Yaz(o.Klasor, json);
                    }
                } catch (Exception e) { neden = KisaNeden(e); }
            }
            if (neden == null || !bildir) return;
            // The error is shown inside the editor while it is open, otherwise in the form's
            // status area.
            Don(() => {
                if (kapandi) return;
                if (mdAcik && md != null) MdDurum(MdKaydedilemediMetni + neden);
                else Durum(MdKaydedilemediMetni + neden, Tasarim.ER);
            }, () => { });
        }
        /// <summary>
        /// Only the excluded set from DuzOgeAyarlari is used; a null set becomes an empty one.
        /// </summary>
        private System.Collections.Generic.HashSet<int> MdBaskiDisi(string kimlik) {
            System.Collections.Generic.Dictionary<int, string> dis;
            System.Collections.Generic.HashSet<int> cikarilan;
            DuzOgeAyarlari(kimlik, out dis, out cikarilan);
            return cikarilan ?? new System.Collections.Generic.HashSet<int>();
        }
        /// <summary>
        /// Returns false when the editor is not open so the caller can handle the command itself.
        /// For "yapistir", clipboard text is sent along when there is any, and focus returns to the
        /// editor.
        /// </summary>
        private bool MdKomut(string ad) {
            if (!mdAcik || md == null) return false;
            System.Collections.Generic.Dictionary<string, object> c = new System.Collections.Generic.Dictionary<string, object>();
            c["t"] = "komut"; c["ad"] = ad;
            if (ad == "yapistir" && Clipboard.ContainsText()) c["metin"] = Clipboard.GetText();
            md.Yolla(c); md.Odakla();
            return true;
        }
        private SigdirSonuc MdYerlesim() {
            KopyaBaskisi b = baski;
            // Uses duzSonuc when duzKutular is set and duzBaski is the current print, otherwise
            // the print's own layout, or null without a print.
            SigdirSonuc s = b == null ? null : duzKutular != null && duzBaski == b && duzSonuc != null ? duzSonuc : b.Yerlesim;
            if (s == null) return null;
            // A field-by-field copy is returned so the worker task does not read objects the UI
            // thread may change. A null face becomes an empty face.
            SigdirSonuc k = new SigdirSonuc();
            foreach (SigdirYuz yuz in s.Yuzler) {
                SigdirYuz v = new SigdirYuz();
                if (yuz != null) foreach (SigdirYerlesim e in yuz.Yerlesimler) {
                    SigdirYerlesim g = new SigdirYerlesim();
                    g.Oge = e.Oge; g.Yuz = e.Yuz; g.XMm = e.XMm; g.YMm = e.YMm;
                    g.GenislikMm = e.GenislikMm; g.YukseklikMm = e.YukseklikMm; g.Aci = e.Aci; g.Olcek = e.Olcek;
                    v.Yerlesimler.Add(g);
                }
                k.Yuzler.Add(v);
            }
            return k;
        }
        /// <summary>
        /// Handles keys coming from the editor and returns true when a key was used. Ctrl+P is
        /// always reported as used, even when printing is not allowed.
        /// </summary>
        private bool MdTus(Keys tus) {
            if (!mdAcik) return false;
            switch (tus) {
                case Keys.Control | Keys.E: MetinDuzenleyiciKapat(); return true;
                case Keys.F1: case Keys.Control | Keys.O: case Keys.Control | Keys.S: return MenuTusu(tus);
                case Keys.Control | Keys.P: if (YazdirKomutuOlur()) YazdirKomutu(); return true;   // her yerden: tuvalden de basılır
                case Keys.Menu: case Keys.F10: return MdMenuAc('\0');
                default:
                    // Alt plus a letter opens the menu with that access letter: for Alt+D, ana -
                    // Keys.A is 3, giving 'D'.
                    Keys ana = tus & Keys.KeyCode;
                    return (tus & Keys.Modifiers) == Keys.Alt && ana >= Keys.A && ana <= Keys.Z
                           && MdMenuAc((char)('A' + (ana - Keys.A)));
            }
        }
        /// <summary>
        /// With '\0', the first visible, enabled menu that has a drop-down is opened; otherwise its
        /// '&amp;' letter must match. The first available, enabled item that is not a separator is
        /// then selected.
        /// </summary>
        private bool MdMenuAc(char harf) {
            if (menuCubugu == null) return false;
            foreach (ToolStripItem item in menuCubugu.Items) {
                ToolStripMenuItem m = item as ToolStripMenuItem;
                if (m == null || !m.Visible || !m.Enabled || m.DropDown == null) continue;
                if (harf != '\0' && char.ToUpperInvariant(MenuHarfi(m.Text)) != harf) continue;
                menuCubugu.Focus(); m.ShowDropDown();
                foreach (ToolStripItem alt in m.DropDown.Items) if (alt.Available && alt.Enabled && !(alt is ToolStripSeparator)) { alt.Select(); break; }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the character after the first '&amp;', for example 'D' for "&amp;Dosya", or '\0'
        /// when there is no '&amp;' or it is the last character.
        /// </summary>
        private static char MenuHarfi(string metin) {
            int k = metin == null ? -1 : metin.IndexOf('&');
            return k >= 0 && k + 1 < metin.Length ? metin[k + 1] : '\0';
        }
        private void MdOdakGeri() {
            // Deferred so the check runs after the drop-down has finished closing. Focus is not
            // taken while another menu is open, such as when moving between menus with the arrow
            // keys, or while the form is not active.
            BeginInvoke(new MethodInvoker(() => {
                if (kapandi || !mdAcik || md == null || menuCubugu == null || ActiveForm != this) return;
                foreach (ToolStripItem item in menuCubugu.Items) {
                    ToolStripMenuItem m = item as ToolStripMenuItem;
                    if (m != null && m.DropDown != null && m.DropDown.Visible) return;
                }
                md.Odakla();
            }));
        }
        /// <summary>
        /// Each page is locked while its image is disposed and set to null, then the list is
        /// emptied.
        /// </summary>
        private void MdSayfalariBirak() { foreach (MdSayfa m in mdSayfalar) lock (m) { if (m.Gorsel != null) m.Gorsel.Dispose(); m.Gorsel = null; } mdSayfalar.Clear(); }
        private static string MdGorselUrl(System.Drawing.Bitmap b) {
            // The longer side is limited to 1800 px and images are never enlarged: 3600×2400 gives
            // oran 0.5 and 1800×1200. The image is drawn onto a 24-bit RGB bitmap and encoded as
            // JPEG at quality 85.
            double oran = Math.Min(1.0, 1800.0 / Math.Max(b.Width, b.Height));
            int g = Math.Max(1, (int)Math.Round(b.Width * oran)), y = Math.Max(1, (int)Math.Round(b.Height * oran));
            using (System.Drawing.Bitmap k = new System.Drawing.Bitmap(g, y, System.Drawing.Imaging.PixelFormat.Format24bppRgb)) {
                using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(k)) {
                    gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    gr.DrawImage(b, 0, 0, g, y);
                }
                using (MemoryStream ms = new MemoryStream()) {
                    System.Drawing.Imaging.ImageCodecInfo jpg = null;
                    foreach (System.Drawing.Imaging.ImageCodecInfo c in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
                        if (c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) jpg = c;
                    using (var p = new System.Drawing.Imaging.EncoderParameters(1)) {
                        p.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                        k.Save(ms, jpg, p);
                    }
                    return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
        }
    }
}
