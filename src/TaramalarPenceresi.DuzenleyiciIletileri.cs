/*
 * Carries the traffic between this form and the text editor reached through md.Yolla. It reads
 * page images and their fields with OCR, and it sends field lists, theme and status messages to
 * the editor. It also handles clipboard copies, spell checks, Word export and the flow for opening
 * a single PDF. Background work runs in Task.Run and hands its result back through Don, which
 * first checks kapandi, mdAcik and that mdNesil still equals the value captured at the start, so
 * output meant for a closed or reopened editor is dropped. Field reads work on numbered copies
 * whose results apply only if the live field kept that number, and a PDF is added once both the
 * dialog answer and the decoded pages exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>Verilen sayfaların görüntülerini arka planda okur (bkz. MdSayfa).</summary>
        void MdSayfalariOku(List<MdSayfa> sayfalar)
        {
            // The generation is captured before any work starts, so a page read that finishes
            // after the editor was reopened is recognised and thrown away.
            int nesil = mdNesil;
            // The flags are set on the calling thread before the task starts, so a MdYolla sent
            // meanwhile already reports these pages as being read.
            foreach (MdSayfa m in sayfalar) { m.Okunuyor = true; m.Hata = null; }
            Task.Run(() => {
                foreach (MdSayfa m in sayfalar)
                {
                    // A generation change stops the loop before the next page, which keeps OCR
                    // from running for an editor that is gone.
                    if (nesil != mdNesil) return;
                    SayfaOkumasi okuma = null;
                    Exception hata = null;
                    try
                    {
                        Bitmap bmp;
                        // The image is copied under the page lock, so OCR runs on a private bitmap
                        // while other code may still use or replace m.Gorsel.
                        lock (m) bmp = m.Gorsel == null ? null : new Bitmap(m.Gorsel);
                        if (bmp == null) return;
                        // The whole page is read with the "oto" setting. The using disposes the
                        // copy as soon as the page reading is prepared.
                        using (bmp) okuma = MetinAlanlari.Hazirla(bmp, Ocr.Oku(bmp, "oto"));
                    }
                    catch (Exception e) { hata = e; }
                    // From here on, the page's fields are touched only inside the Don callback,
                    // never from the worker thread.
                    Don(() => {
                        // Okunuyor is cleared even when the result is then discarded, so the page
                        // does not stay marked as busy.
                        m.Okunuyor = false;
                        if (kapandi || !mdAcik || nesil != mdNesil) return;
                        if (hata != null)
                        {
                            // A missing Turkish OCR language gets its own instruction text, and
                            // any other failure is shortened with KisaNeden.
                            m.Hata = hata is OcrDilYokHatasi
                                ? "Windows'ta Türkçe yazı okuma paketi yüklü değil. Ayarlar › Zaman ve dil › Dil'den Türkçe'yi ekleyin."
                                : "Okunamadı: " + KisaNeden(hata);
                            MdDurum(m.Hata);
                            // The field list is resent so the editor gets the "hata" state that
                            // MdYolla derives from m.Hata.
                            MdYolla(m);
                            return;
                        }
                        m.Okuma = okuma;
                        // Only fields not yet read are processed (yalnizOkunmamis true), so fields
                        // already filled are kept when the page reading arrives.
                        MdAlanlariOku(m, null, true);
                    }, () => { });
                }
            });
        }

        /// <summary>
        /// Sayfanın alanlarını arka planda okuyup bitenleri yerine koyar ve gönderir.
        /// ids null ise tüm alanlar. Sonuç yalnızca alanın sürümü bu arada değişmediyse kullanılır.
        /// </summary>
        void MdAlanlariOku(MdSayfa m, List<string> ids, bool yalnizOkunmamis)
        {
            // The generation and the reading order are captured now, so a later change of mdSira
            // does not affect this batch.
            int nesil = mdNesil;
            string sira = mdSira;
            SayfaOkumasi okuma = m.Okuma;
            List<MetinAlani> istek = new List<MetinAlani>();
            // Only the fields named in ids are chosen, or all of them when ids is null. Fields
            // already read are skipped when yalnizOkunmamis is set. Fields other than "resim" also
            // need a page reading.
            foreach (MetinAlani a in m.Alanlar)
                if (ids == null || ids.Contains(a.Id))
                    if (!(yalnizOkunmamis && a.Okundu))
                        if (okuma != null || a.Tur == "resim")                    // resim alanı okuma gerektirmez
                        {
                            // Raising Surum invalidates any earlier read still in flight for this
                            // field, because its copy carries the older number and fails the check
                            // when results are applied.
                            a.Surum++;
                            // The worker gets a copy holding only the inputs. The live field in
                            // m.Alanlar is never written from the background thread.
                            istek.Add(new MetinAlani { Id = a.Id, Tur = a.Tur, Kutu = a.Kutu, Surum = a.Surum, Oturt = a.Oturt });
                        }
            // Even with nothing to read, the list is sent, so the editor still receives the
            // current state.
            if (istek.Count == 0) { MdYolla(m); return; }   // okunacak alan kalmadı
            // With no page reading yet, only "resim" fields can be in the request, and they are
            // given an empty reading that has the page size.
            if (okuma == null)                               // okuma yoksa sayfa ölçüleriyle boş bir okuma
                okuma = new SayfaOkumasi { Genislik = m.G, Yukseklik = m.Y };
            Task.Run(() => {
                Exception hata = null;
                foreach (MetinAlani a in istek)
                {
                    try {
                        // "metin" fields are filled from the OCR reading alone, so no image is
                        // passed and the page lock is not taken.
                        if (a.Tur == "metin") MetinAlanlari.Oku(null, okuma, a, sira, a.Oturt);
                        else { lock (m) { if (m.Gorsel == null) return; MetinAlanlari.Oku(m.Gorsel, okuma, a, sira, a.Oturt); } }
                    } catch (Exception e) { if (hata == null) hata = e; a.Okundu = true; }
                }
                Don(() => {
                    if (kapandi || !mdAcik || nesil != mdNesil) return;
                    if (hata != null) MdDurum("Alan okunamadı: " + KisaNeden(hata));
                    foreach (MetinAlani a in istek)
                    {
                        // The live field is looked up again by Id, because it may have been
                        // deleted while the read was running.
                        MetinAlani g = m.Alanlar.Find(x => x.Id == a.Id);
                        // Example: a field at Surum 2 is sent for reading, and the user then moves
                        // its box, which raises it to 3. The result carrying 2 is skipped, and
                        // only the read carrying 3 is applied.
                        if (g != null && g.Surum == a.Surum && a.Okundu)
                        {
                            // The box is copied back as well, since the read may have changed it.
                            g.Kutu = a.Kutu; g.Paragraflar = a.Paragraflar; g.Tablo = a.Tablo; g.Png = a.Png;
                            g.Okundu = true; g.Oturt = false;
                            // The field's entry in Hazir is dropped once fresh results are in
                            // place.
                            m.Hazir.Remove(g.Id);
                        }
                    }
                    // The list is sent and MdKirlet is called after every batch, including when no
                    // copy was applied.
                    MdYolla(m);
                    MdKirlet(mdOturum);
                }, () => { });
            });
        }

        /// <summary>Sayfanın alan listesini önizlemeye yollar; okunuyor durumu da bu iletiyle verilir.</summary>
        void MdYolla(MdSayfa m)
        {
            // Each field is serialised by MdAlanJson with the current reading order, and any field
            // still unread sets hepsi to false.
            List<object> dizi = new List<object>();
            bool hepsi = true;
            foreach (MetinAlani a in m.Alanlar) { dizi.Add(MdAlanJson(m, a, false, this.mdSira)); if (!a.Okundu) hepsi = false; }
            // The state is "hata" whenever the page has an error. It is "okunuyor" while the page
            // is read or any field is unread, and "okundu" otherwise. A page with no fields is
            // "okundu" unless it is still being read.
            md.Yolla(new Dictionary<string, object> { { "t", "alanlar" }, { "sayfa", m.Sayfa.No }, { "alanlar", dizi },
                { "durum", m.Hata != null ? "hata" : (m.Okunuyor || !hepsi) ? "okunuyor" : "okundu" } });
        }

        /// <summary>Alanları sıralarına göre dizip 1'den başlayarak yeniden numaralandırır.</summary>
        static void MdSiraKur(MdSayfa s)
        {
            // Example: order values 2, 5 and 9 are sorted and become 1, 2 and 3, which closes the
            // gaps left by deleted fields.
            s.Alanlar.Sort((a, b) => a.Sira.CompareTo(b.Sira));
            for (int q = 0; q < s.Alanlar.Count; q++) s.Alanlar[q].Sira = q + 1;
        }

        void MdTemaYolla()
        {
            // Nothing is sent before md exists.
            if (md == null) return;
            md.Yolla(new Dictionary<string, object> { { "t", "tema" }, { "tema", Tasarim.Acik ? "acik" : "koyu" } });
        }

        void MdDurum(string metin)
        {
            md.Yolla(new Dictionary<string, object> { { "t", "durum" }, { "metin", metin } });
        }

        void MdIleti(Dictionary<string, object> m)
        {
            // "geri" and "duzeltme" are handled even when the editor is not open. Every later
            // message type needs mdAcik.
            string tur = DogrudanYuk.Alan(m, "t");
            if (tur == "geri") { MetinDuzenleyiciKapat(); return; }
            if (tur == "duzeltme") { MdDuzeltme(m); return; }
            if (!mdAcik) return;
            if (tur == "kopyala")
            {
                // An empty plain text copies nothing, even when HTML is present.
                string metin = DogrudanYuk.Alan(m, "metin"), html = DogrudanYuk.Alan(m, "html");
                if (!string.IsNullOrEmpty(metin)) MdPanoya(metin, html);
                return;
            }
            if (tur == "tani")
            {
                int s = MdSayfaSirasi(m);
                List<string> ids = null;
                object kimlikler;
                // ids stays null when the message has no array. Entries that are not strings are
                // skipped, so an array of only non-strings gives an empty list rather than null.
                if (m.TryGetValue("ids", out kimlikler) && kimlikler is object[])
                {
                    ids = new List<string>();
                    foreach (object o in (object[])kimlikler) if (o is string) ids.Add((string)o);
                }
                // The page is checked only after the ids are parsed, and an unknown page number
                // ends the message with no effect.
                if (s < 0) return;
                MdSayfa q = mdSayfalar[s];
                // Without ids the whole DuzA set is cleared. With ids, only those entries are
                // removed from DuzM.
                if (ids == null) q.DuzA.Clear(); else foreach (string id in ids) q.DuzM.Remove(id);
                MdKirlet(mdOturum);
                // A page that was never read and is not being read gets a full page read first,
                // which then reads its fields itself. Otherwise the named fields are read again,
                // including ones already read.
                if (q.Okuma == null && !q.Okunuyor) { MdSayfalariOku(new List<MdSayfa> { q }); return; }
                MdAlanlariOku(q, ids, false);
                return;
            }
            if (tur == "sira")
            {
                string kip = DogrudanYuk.Alan(m, "kip");
                // An unknown kind leaves mdSira unchanged, yet every field of every page is still
                // read again.
                if (kip == "oto" || kip == "satir" || kip == "sutun") this.mdSira = kip;
                foreach (MdSayfa q in mdSayfalar) MdAlanlariOku(q, null, false);
                return;
            }
            if (tur == "alan") { MdAlanDegisti(m); return; }
            if (tur == "alanSil")
            {
                int s = MdSayfaSirasi(m);
                string id = DogrudanYuk.Alan(m, "id");
                if (s < 0) return;
                MdSayfa q = mdSayfalar[s];
                // A null id matches no field here, and the dictionaries are only touched when an
                // id is given.
                q.Alanlar.RemoveAll(a => a.Id == id);
                if (id != null) { q.DuzA.Remove(id); q.DuzM.Remove(id); q.Hazir.Remove(id); }
                // The remaining fields are renumbered before the list is sent, so the editor sees
                // order values with no gaps.
                MdSiraKur(q);
                MdYolla(q);
                MdKirlet(mdOturum);
                return;
            }
            if (tur == "word") { MdWord(m); return; }
            if (tur == "yazim") { MdYazim(m); return; }
            if (tur == "oneri") { MdOneri(m); return; }
            if (tur == "yazimKutu") { MdYazimKutu(m); return; }
        }

        /// <summary>Düz metni ve varsa HTML halini panoya koyar.</summary>
        void MdPanoya(string metin, string html)
        {
            try
            {
                // Plain Unicode text is always set, and the HTML format is added only when HTML is
                // given.
                DataObject nesne = new DataObject();
                nesne.SetData(DataFormats.UnicodeText, metin);
                if (!string.IsNullOrEmpty(html))
                    nesne.SetData(DataFormats.Html, new MemoryStream(System.Text.Encoding.UTF8.GetBytes(CfHtml(html))));
                // The second argument asks Windows to keep the data on the clipboard after the
                // program exits.
                Clipboard.SetDataObject(nesne, true);
                Durum("Kopyalandı", Tasarim.OK);
            }
            catch (Exception) { Durum("Kopyalanamadı.", Tasarim.ER); }
        }
        static string CfHtml(string parca)
        {
            // Each offset is written with D10, so the header has the same length for any value up
            // to ten digits. That lets it be measured once with zeros.
            string baslikKalibi = "Version:0.9" + Sl + "StartHTML:{0:D10}" + Sl + "EndHTML:{1:D10}"
                          + Sl + "StartFragment:{2:D10}" + Sl + "EndFragment:{3:D10}" + Sl;
            // The header is ASCII, so its character count equals its byte count and can be used
            // directly as a byte offset.
            int baslik = string.Format(System.Globalization.CultureInfo.InvariantCulture, baslikKalibi, 0, 0, 0, 0).Length;
            // d1 is the StartFragment byte offset, just past the wrapper text that precedes the
            // fragment.
            int d1 = baslik + System.Text.Encoding.UTF8.GetByteCount("<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->");
            // Example: the fragment "<b>ş</b>" has 8 characters but 9 UTF-8 bytes, since ş takes
            // two. Counting bytes keeps EndFragment on the real end.
            int d2 = d1 + System.Text.Encoding.UTF8.GetByteCount(parca);
            // d3 is EndHTML, the total byte length including the closing tags.
            int d3 = d2 + System.Text.Encoding.UTF8.GetByteCount("<!--EndFragment--></body></html>");
            // StartHTML is the header length, because the HTML starts right after the header.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, baslikKalibi, baslik, d3, d1, d2)
                 + "<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->" + parca + "<!--EndFragment--></body></html>";
        }

        int MdSayfaSirasi(Dictionary<string, object> m)
        {
            object o;
            // The page is given by its number, and the result is its index in mdSayfalar. A
            // missing or non-integer value gives -1.
            if (!m.TryGetValue("sayfa", out o) || !(o is int)) return -1;
            int no = (int)o;
            for (int q = 0; q < mdSayfalar.Count; q++) if (mdSayfalar[q].Sayfa.No == no) return q;
            return -1;
        }

        /// <summary>
        /// Kullanıcının çizdiği ya da değiştirdiği kutu: alan yoksa sona eklenir; türü ve kutusu
        /// güncellenir, önceki sonuçları silinir ve alan yeniden okunur.
        /// </summary>
        void MdAlanDegisti(Dictionary<string, object> m)
        {
            int si = MdSayfaSirasi(m);
            object alan;
            if (si < 0 || !m.TryGetValue("alan", out alan)) return;
            Dictionary<string, object> a = alan as Dictionary<string, object>;
            if (a == null) return;
            string id = DogrudanYuk.Alan(a, "id"), tur = DogrudanYuk.Alan(a, "tur");
            object kk;
            object[] kd = a.TryGetValue("kutu", out kk) ? kk as object[] : null;
            // The message is ignored unless it has an id, one of the four known types and a box of
            // exactly four numbers.
            if (id == null || (tur != "metin" && tur != "tablo" && tur != "resim" && tur != "resimmetin") || kd == null || kd.Length != 4) return;
            MdSayfa q = mdSayfalar[si];
            float[] b = new float[4];
            // The box numbers are fractions of the page, and InvariantCulture keeps the conversion
            // from depending on the user's locale.
            for (int i = 0; i < 4; i++) b[i] = Convert.ToSingle(kd[i], System.Globalization.CultureInfo.InvariantCulture);
            // Example: [0.1, 0.2, 0.5, 0.25] on a page with G 2000 and Y 3000 becomes the
            // rectangle (200, 600, 1000, 750) in page pixels.
            RectangleF kutu = new RectangleF(b[0] * q.G, b[1] * q.Y, b[2] * q.G, b[3] * q.Y);
            MetinAlani alani = q.Alanlar.Find(x => x.Id == id);
            if (alani == null)
            {
                alani = new MetinAlani { Id = id, Oturt = true };
                // A new field is numbered one past the largest existing order value, so it goes to
                // the end. On an empty page it gets 1.
                foreach (MetinAlani e in q.Alanlar) alani.Sira = Math.Max(alani.Sira, e.Sira);
                alani.Sira++;
                q.Alanlar.Add(alani);
            }
            else { object oo; if (a.TryGetValue("oturt", out oo) && oo is bool && (bool)oo) alani.Oturt = true; }
            alani.Tur = tur; alani.Kutu = kutu; alani.Okundu = false;
            // Old results are replaced with empty ones, so nothing from the previous box is shown
            // while the new read runs.
            alani.Paragraflar = new List<OcrParagrafi>(); alani.Tablo = new List<string[]>(); alani.Png = null;
            q.DuzA.Remove(id);
            q.DuzM.Remove(id);
            q.Hazir.Remove(id);
            MdKirlet(mdOturum);
            // Only this field is read again. The Surum increase inside MdAlanlariOku makes any
            // earlier read of it void.
            MdAlanlariOku(q, new List<string> { id }, false);
        }

        /// <summary>
        /// Sorulan sözcüklerden sözlükte olmayanları arka planda bulup düzenleyiciye yollar.
        /// </summary>
        void MdYazim(Dictionary<string, object> m)
        {
            object liste;
            object[] diz = m.TryGetValue("sozcukler", out liste) ? liste as object[] : null;
            if (diz == null || diz.Length == 0) return;
            List<string> sorulan = new List<string>();
            foreach (object o in diz)
            {
                string s = o as string;
                // Words are taken only if they are non-empty and at most 64 characters, up to 1000
                // in total. The rest of the request is skipped without notice.
                if (!string.IsNullOrEmpty(s) && s.Length <= 64 && sorulan.Count < 1000) sorulan.Add(s);
            }
            int nesil = mdNesil;
            Task.Run(() => {
                List<string> bilinmeyen = new List<string>();
                // The dictionary lookup runs off the UI thread, since it can take a while for up
                // to 1000 words.
                foreach (string s in sorulan) if (!YazimDuzeltici.Taniyor(s)) bilinmeyen.Add(s);
                Don(() => {
                    if (kapandi || !mdAcik || nesil != mdNesil) return;
                    // The asked list is sent back with the unknown words, so the editor can match
                    // the answer to its request.
                    md.Yolla(new Dictionary<string, object> { { "t", "yazim" }, { "sorulan", sorulan }, { "bilinmeyen", bilinmeyen } });
                }, () => { });
            });
        }

        /// <summary>
        /// Verilen sözcüklerin sayfadaki kutuları (sayfa ölçülerine oranla).
        /// </summary>
        void MdYazimKutu(Dictionary<string, object> m)
        {
            int si = MdSayfaSirasi(m);
            object liste;
            object[] diz = m.TryGetValue("sozcukler", out liste) ? liste as object[] : null;
            // The reply is sent even when the page has no reading or no size; the result is then
            // an empty map rather than nothing.
            if (si < 0 || diz == null) return;
            MdSayfa q = mdSayfalar[si];
            HashSet<string> set = new HashSet<string>();
            foreach (object o in diz) { string s = o as string; if (!string.IsNullOrEmpty(s)) set.Add(s); }
            Dictionary<string, object> sonuc = new Dictionary<string, object>();
            if (q.Okuma != null && q.G > 0 && q.Y > 0)
                foreach (OcrKelimesi k in q.Okuma.Kelimeler)
                {
                    string yalin = HarfGovdesi(k.Metin);
                    // Example: the OCR word "(kitap)," is trimmed to "kitap" and matches the asked
                    // word "kitap". Asked words are not trimmed, so they must already be bare.
                    if (yalin.Length == 0 || !set.Contains(yalin)) continue;   // karşılaştırma harf gövdesine göre
                    object o;
                    List<object> diz2;
                    // Repeated occurrences of a word gather into one list under the same key.
                    if (!sonuc.TryGetValue(yalin, out o)) { diz2 = new List<object>(); sonuc[yalin] = diz2; } else diz2 = (List<object>)o;
                    // Boxes are given as fractions of the page, rounded to five places. Example: X
                    // 300 on a page with G 2000 gives 0.15.
                    diz2.Add(new double[] { Math.Round(k.Kutu.X / q.G, 5), Math.Round(k.Kutu.Y / q.Y, 5), Math.Round(k.Kutu.Width / q.G, 5), Math.Round(k.Kutu.Height / q.Y, 5) });
                }
            md.Yolla(new Dictionary<string, object> { { "t", "yazimKutu" }, { "sayfa", q.Sayfa.No }, { "kutular", sonuc } });
        }

        /// <summary>Sözcüğün baş ve sonundaki harf olmayan her şeyi atılır; Unicode harfler kalır.</summary>
        static string HarfGovdesi(string metin)
        {
            // A null word becomes empty text, and callers skip empty text.
            if (metin == null) return "";
            int bas = 0, son = metin.Length;
            while (bas < son && !char.IsLetter(metin[bas])) bas++;
            while (son > bas && !char.IsLetter(metin[son - 1])) son--;
            // Only the ends are trimmed, so "e-posta" keeps its hyphen. A word with no letters at
            // all, such as "123", becomes empty.
            return metin.Substring(bas, son - bas);
        }

        /// <summary>
        /// Sözlük dışı sözcüğe en çok altı yazım önerisi; gecikmiş bir sonuç kapanmış ya da
        /// yeniden açılmış düzenleyiciye gönderilmez.
        /// </summary>
        void MdOneri(Dictionary<string, object> m)
        {
            string s = DogrudanYuk.Alan(m, "sozcuk");
            // Words longer than 64 characters get no reply at all.
            if (string.IsNullOrEmpty(s) || s.Length > 64) return;
            int nesil = mdNesil;
            Task.Run(() => {
                // At most six suggestions are requested, and the suggestion search runs off the UI
                // thread.
                List<string> liste = YazimDuzeltici.Oneriler(s, 6);
                Don(() => {
                    if (kapandi || !mdAcik || nesil != mdNesil) return;
                    md.Yolla(new Dictionary<string, object> { { "t", "oneri" }, { "sozcuk", s }, { "oneriler", liste } });
                }, () => { });
            });
        }

        /// <summary>
        /// Düzenleyicideki blokları .docx olarak kaydeder. Yalnızca düzenleyicinin açıldığı kayıt
        /// hâlâ seçiliyse ve başka iş yoksa çalışır.
        /// </summary>
        void MdWord(Dictionary<string, object> m)
        {
            TaramaKaydi k = liste.SeciliKayit;
            // The export runs only while the record the editor opened is still selected and no
            // other job holds isVar. Otherwise the request is dropped without a message.
            if (k == null || isVar || k.Kimlik != mdKayit) return;
            object ham; object[] diz = m.TryGetValue("bloklar", out ham) ? ham as object[] : null;
            if (diz == null || diz.Length == 0) { MdDurum("Aktarılacak metin yok."); return; }
            List<DocxBlok> bloklar = new List<DocxBlok>();
            // Blocks that MdBlok rejects are left out without notice.
            foreach (object o in diz) { DocxBlok q = MdBlok(o as Dictionary<string, object>); if (q != null) bloklar.Add(q); }
            KayitHedefi hedef;
            // Resolving the save target happens before the job starts, so a failure here never
            // sets isVar.
            try { hedef = KayitYolu(k, "docx"); }
            catch (Exception e) { Durum("Word belgesi kaydedilemedi: " + KisaNeden(e), Tasarim.ER); return; }
            // isVar marks a running job. It is cleared in both delegates passed to Don, so it is
            // released whether the callback runs or its alternative does.
            isVar = true;
            Task.Run(() => {
                string yol = null; long bayt = 0; Exception hata = null;
                // The file path is taken from the target only after the document bytes were built.
                try { byte[] veri = DocxYazici.Yaz(bloklar); yol = hedef.Yol(); File.WriteAllBytes(yol, veri); bayt = veri.LongLength; }
                catch (Exception e) { hata = e; }
                Don(() => {
                    isVar = false;
                    // On success, the status line and a notification show the short path and size,
                    // and KaydedinceAcIste is called with the file.
                    if (hata == null) { Durum("Word belgesi kaydedildi: " + KisaYol(yol) + " · " + PdfCozunurluk.Boyut(bayt), Tasarim.OK); Bildir("Word belgesi kaydedildi", Path.GetFileName(yol) + " · " + PdfCozunurluk.Boyut(bayt), yol, false); KaydedinceAcIste(yol); }
                    else { Durum("Word belgesi kaydedilemedi: " + KisaNeden(hata), Tasarim.ER); Bildir("Word belgesi kaydedilemedi", KisaNeden(hata), null, true); }
                }, () => isVar = false);
            });
        }

        static DocxBlok MdBlok(Dictionary<string, object> d)
        {
            // An entry with no type is dropped, and so is any type other than paragraph, table,
            // image or page break.
            string tur = DogrudanYuk.Alan(d, "tur");
            if (tur == null) return null;
            DocxBlok q = new DocxBlok { Tur = tur };
            object o;
            if (tur == "paragraf")
            {
                // The alignment defaults to "sol", and the indent is on only for a real boolean
                // true.
                q.Hiza = DogrudanYuk.Alan(d, "hiza") ?? "sol";
                q.Girinti = d.TryGetValue("girinti", out o) && o is bool && (bool)o;
                // The space before is read with InvariantCulture and is left at its default when
                // the key is missing or null.
                if (d.TryGetValue("onceBosluk", out o) && o != null) q.OnceBoslukMm = Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture);
                object[] parcalar = d.TryGetValue("parcalar", out o) ? o as object[] : null;
                if (parcalar != null) foreach (object p in parcalar)
                    {
                        Dictionary<string, object> dp = p as Dictionary<string, object>;
                        // Text runs that are not objects are skipped. A run without "m" gets empty
                        // text, and each style flag counts only when it is a boolean true.
                        if (dp != null) q.Parcalar.Add(new DocxParca { Metin = DogrudanYuk.Alan(dp, "m") ?? "",
                            Kalin = dp.TryGetValue("k", out o) && o is bool && (bool)o, Italik = dp.TryGetValue("i", out o) && o is bool && (bool)o, AltiCizili = dp.TryGetValue("a", out o) && o is bool && (bool)o });
                    }
            }
            else if (tur == "tablo")
            {
                object[] satirlar = d.TryGetValue("satirlar", out o) ? o as object[] : null;
                if (satirlar != null) foreach (object s in satirlar)
                    {
                        // Rows that are not arrays are skipped, and cells that are not strings
                        // become empty strings.
                        object[] h = s as object[]; if (h == null) continue;
                        string[] hucre = new string[h.Length];
                        for (int c = 0; c < h.Length; c++) hucre[c] = h[c] as string ?? "";
                        q.Satirlar.Add(hucre);
                    }
            }
            else if (tur == "resim")
            {
                string png = DogrudanYuk.Alan(d, "png");
                // An image is accepted only as a PNG data URL, and any other value drops the
                // block.
                if (png == null || !png.StartsWith("data:image/png;base64,", StringComparison.Ordinal)) return null;
                // Bad base64 drops the whole block rather than failing the export.
                try { q.Png = Convert.FromBase64String(png.Substring("data:image/png;base64,".Length)); }
                catch (FormatException) { return null; }
                if (d.TryGetValue("genislikMm", out o) && o != null) q.GenislikMm = Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (tur != "sayfaSonu") return null;
            return q;
        }

        /// <summary>
        /// PDF'ten yeni belge ya da seçili kayda ek. Bir PDF açılırken gelen yeni istek yalnızca
        /// durum iletisiyle yanıtlanır.
        /// </summary>
        void PdfTekBekleme(string yol, HazirListeOgesi oneri, bool yeni)
        {
            if (kapandi) return;
            // While another PDF is being opened, the new request only repeats the "opening"
            // status.
            if (pdfIsliyor) { Durum(PdfAciliyor, Tasarim.TX2); return; }
            // Adding to an existing record also needs EklenebilirMi. A new document does not.
            if (!yeni && !EklenebilirMi()) return;
            PdfIsi pdfIsi = new PdfIsi();
            // For an addition, the record selected at this moment is kept, so later steps can
            // check that the selection has not moved.
            pdfIsi.Ad = Path.GetFileName(yol); pdfIsi.Yeni = yeni; pdfIsi.Oneri = oneri; pdfIsi.Kayit = yeni ? null : liste.SeciliKayit;
            // The file size is only for the dialog's info line, so a failure to read it is
            // ignored.
            try { pdfIsi.Bayt = new FileInfo(yol).Length; } catch (Exception) { }
            pdfIsliyor = true;
            Durum(PdfAciliyor, Tasarim.TX2);
            // The progress object from PdfOkumaBasla is passed to the page decoding below.
            object ilerleme = PdfOkumaBasla(new List<string> { yol });
            Task.Run(() => {
                try
                {
                    byte[] veri = File.ReadAllBytes(yol);
                    // The read is abandoned if the form closed, the dialog was already opened or
                    // the user cancelled.
                    if (kapandi || pdfIsi.PencereAcildi || pdfVazgecildi) return;
                    int sayfaSayisi = Pdf2Jpg.Cozumle(veri).Sayfalar;
                    // Invoke waits until PdfSayisiBelli has returned on the UI thread, including
                    // its modal dialog, so after it p.Secim holds the user's choice or stays null.
                    Invoke((Action)(() => PdfSayisiBelli(pdfIsi, sayfaSayisi)));
                    // A null choice means the dialog was cancelled or never opened, so the pages
                    // are not decoded and only pdfIsliyor is cleared.
                    if (kapandi || pdfIsi.Secim == null) { Don(() => pdfIsliyor = false, () => pdfIsliyor = false); return; }
                    // The resolution setting is passed through PdfCozunurluk.Duzelt before
                    // decoding.
                    List<byte[]> sayfalar = Pdf2Jpg.DizeCoz(veri, PdfCozunurluk.Duzelt(ayarlar.PdfCozunurluk), null, ilerleme);
                    Don(() => PdfOkumaBitti(pdfIsi, sayfalar, null), () => pdfIsliyor = false);
                }
                catch (PdfParolaliHatasi) { if (!pdfVazgecildi) Don(() => PdfOkumaBitti(pdfIsi, null, "Parolalı PDF içe aktarılamaz."), () => pdfIsliyor = false); }
                catch (Exception ex) { if (!pdfVazgecildi) Don(() => PdfOkumaBitti(pdfIsi, null, "PDF belgesi dosyadan okunamadı. " + KisaNeden(ex)), () => pdfIsliyor = false); }
            });
        }

        void PdfSayisiBelli(PdfIsi p, int sayfa)
        {
            // PencereAcildi makes the dialog open at most once for a job, and it also stops the
            // worker at its earlier check.
            if (kapandi || p.PencereAcildi || pdfVazgecildi) return;
            p.PencereAcildi = true;
            // The dialog title joins the file name with the size and page count info from
            // IsKartiHesap.
            string ad = p.Ad + " · " + IsKartiHesap.Bilgi(p.Bayt, sayfa);
            PdfSecim s = new PdfSecim();
            if (p.Yeni)
            {
                // A new document uses the dialog in new-document mode with no record context.
                using (BelgeEklePenceresi p2 = new BelgeEklePenceresi(null, null, ad, false, null, true, sayfa) { YeniBelgeKipi = true })
                {
                    if (p2.ShowDialog(this) != DialogResult.OK) { PdfPenceresiKapandi(); return; }
                    s.Ad = p2.Ad; s.Tur = p2.Tur; s.Boyut = p2.Boyut; s.ArkaPdf = p2.ArkaPdfSayfasi; s.ArkaVeri = p2.ArkaVerisi;
                }
            }
            else
            {
                // The record must still be the selected one, checked by reference. If not, the job
                // is cancelled like a closed dialog.
                TaramaKaydi k0 = p.Kayit; if (k0 == null || !ReferenceEquals(liste.SeciliKayit, k0)) { PdfPenceresiKapandi(); return; }
                string hataMetni;
                // A list id above zero means the record belongs to a list, and the dialog then
                // offers its names and the add-to-list choice.
                long listeId = KayitListesi(k0, out hataMetni);
                using (BelgeEklePenceresi p2 = new BelgeEklePenceresi(null, p.Oneri, ad, listeId > 0, ListedekiAdlar(listeId), true, sayfa))
                {
                    p2.SayfaSecenekleri = DuzenlemeOlur();
                    if (p2.ShowDialog(this) != DialogResult.OK) { PdfPenceresiKapandi(); return; }
                    s.Ad = p2.Ad; s.Tur = p2.Tur; s.Boyut = p2.Boyut; s.Arka = p2.Arka; s.ArkaPdf = p2.ArkaPdfSayfasi; s.ArkaVeri = p2.ArkaVerisi; s.ListeyeEkle = p2.ListeyeEkle; s.Yer = p2.Yer; s.ListeId = listeId;
                }
            }
            if (kapandi) return;
            // The choice is stored only after the dialog returns. Whichever comes second, this
            // choice or the decoded pages, starts PdfEkle.
            p.Secim = s;
            if (p.Bitti) PdfEkle(p);
        }

        void PdfPenceresiKapandi()
        {
            // pdfVazgecildi makes the worker and PdfOkumaBitti drop any result that arrives later.
            pdfVazgecildi = true;
            isKartiBaslik = null;
            isKartiBilgi = null;
            IsKartiKapat();
            Durum("", Tasarim.TX2);
        }

        void PdfOkumaBitti(PdfIsi p, List<byte[]> sayfalar, string hata, string uyari = null)
        {
            // The busy flag is cleared first, so it is released even when the result is then
            // discarded.
            pdfIsliyor = false;
            if (kapandi || pdfVazgecildi) return;
            p.Bitti = true; p.Sayfalar = sayfalar; p.Hata = hata; p.Uyari = uyari;
            // With a choice already made, the pages are added now. If the dialog is open and not
            // yet answered, PdfSayisiBelli will add them.
            if (p.Secim != null) { PdfEkle(p); return; }
            // An error before the page count was known never opened the dialog, so it is shown
            // here directly.
            if (!p.PencereAcildi) PdfHatasi(p);
        }

        void PdfHatasi(PdfIsi p)
        {
            isKartiBaslik = null;
            isKartiBilgi = null;
            IsKartiKapat();
            Durum((p.Hata ?? "PDF açılamadı."), Tasarim.ER);
        }

        void PdfEkle(PdfIsi p)
        {
            // An error, a null page list or no pages all end in PdfHatasi, which falls back to
            // "PDF açılamadı." when no message is set.
            if (p.Hata != null || p.Sayfalar == null || p.Sayfalar.Count == 0) { PdfHatasi(p); return; }
            PdfSecim s = p.Secim;
            List<byte[]> goruntuler;
            // The "belge" type takes every page. Any other type takes the first page plus at most
            // one back side.
            if (s.Tur == "belge") goruntuler = new List<byte[]>(p.Sayfalar);
            else
            {
                goruntuler = new List<byte[]> { p.Sayfalar[0] };
                // Example: a 3-page PDF of another type with ArkaPdf set gives pages 1 and 2, and
                // page 3 is not used. A back image supplied by the dialog takes precedence over
                // the PDF page.
                if (s.ArkaVeri != null) goruntuler.Add(s.ArkaVeri); else if (s.ArkaPdf && p.Sayfalar.Count >= 2) goruntuler.Add(p.Sayfalar[1]);
            }
            // The selection is checked again, since it may have changed during decoding.
            if (!p.Yeni && !ReferenceEquals(liste.SeciliKayit, p.Kayit)) { PdfPenceresiKapandi(); return; }
            // While another job runs, the addition waits and is tried again through PdfEkleBekle.
            if (isVar) { PdfEkleBekle(p); return; }   // diğer iş bitince yeniden denenir
            // HashSet of byte arrays compares by reference, so it marks exactly the images that
            // came from the decoded pages. A back image from the dialog is not in it.
            HashSet<byte[]> hazir = new HashSet<byte[]>(p.Sayfalar);
            if (p.Uyari != null) Durum(p.Uyari, Tasarim.WA);
            // The values are copied into locals before they are captured by the lambda passed to
            // YeniBelgeAc.
            string kk = kok, ad = s.Ad, tur = s.Tur; object boyut = s.Boyut;
            if (p.Yeni) YeniBelgeAc(() => TaramaDeposu.YeniBelge(kk, ad, tur, boyut, goruntuler, false, hazir), null);
            else EklemeyiBaslat(p.Kayit, s.Ad, s.Tur, s.Boyut, s.Arka, s.ListeyeEkle, s.ListeId, s.Yer, goruntuler, false, hazir);
        }

        void PdfEkleBekle(PdfIsi p)
        {
            // A WinForms timer ticks on the UI thread, so PdfEkle runs there. It checks every 300
            // ms.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer(); t.Interval = 300;
            // The timer stops and is disposed once the form is closed or isVar is free, and
            // PdfEkle is retried only if the form is still open. If isVar is busy again by then,
            // PdfEkle starts another wait.
            t.Tick += (s, e) => { if (kapandi || !isVar) { t.Stop(); t.Dispose(); if (!kapandi) PdfEkle(p); } };
            t.Start();
        }

    }
}
