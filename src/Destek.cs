/*
 * Prepares a support ticket for upload and turns the server's answer into a user-facing result.
 * Files become attachments through DosyaEki and in-memory images through GoruntuKodla.
 * TanilamaJson reduces diagnostics to whitelisted JSON of at most 4096 bytes. Govde then writes
 * everything as a multipart/form-data body split by a boundary from YeniSinir, and the request's
 * Content-Type must carry that same boundary. Yanit reads the status and parsed JSON and fills a
 * DestekSonucu with either a normalised ticket number or a Turkish message from HataMetni.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SeldeTor {
    // Destek talebi ve tanılama yardımcıları: multipart gövde, boyut bütçesi,
    // görüntü kodlama, yanıt eşlemesi ve tanılama JSON'u.

    public sealed class DestekEki {
        public string Ad, Tur;  // Tur: image/png | image/jpeg
        public byte[] Veri;
    }

    public sealed class DestekSonucu {
        public bool Tamam;
        public string No;    // Tamam iken, örn. T-5 (biçim her zaman doğrulanır)
        public string Hata;  // Tamam değilken Türkçe kullanıcı iletisi (tam cümle)
        public int Durum;    // HTTP kodu; 0 = aktarım hatası
        public string Kod;   // sunucu hata kodu (izleme amaçlı)
        public string Alan;  // sunucu: hatalı alan adı
    }

    public sealed class OlayKaydi { public string Kod; public DateTime Zaman; }

    /// <summary>
    /// TanilamaJson sends Sunucu, Telefon, Yazma and Abonelik only when they equal one of its
    /// listed words, otherwise a default; Olaylar entries with invalid codes are dropped.
    /// </summary>
    public sealed class TanilamaBilgisi {
        public string Surum, Isletim, Sunucu, Telefon;
        public string Yazma, Abonelik;
        public List<OlayKaydi> Olaylar = new List<OlayKaydi>();
    }

    internal static class Destek {
        internal const int EkEnCok = 3;
        /// <summary>
        /// 5 MiB, the per-image limit enforced by DosyaEki and targeted by GoruntuKodla.
        /// </summary>
        internal const int EkEnCokBayt = 5 * 1024 * 1024;
        internal const int KonuEnCok = 150;   // metin/konu: Unicode karakter sayısı
        internal const int MetinEnCok = 4000;
        // Barkod talepleri için formun başlangıç metni.
        internal const string BarkodKalibi = "Barkodun türü ve nereden geldiği: \r\nYazılacak alan(lar): \r\nOkuduktan sonra basılacak tuşlar (ör. 2 kez Tab, sonra Enter): \r\nKullandığınız program: ";
        internal const int TanilamaEnCokBayt = 4096;
        internal const int OlayEnCok = 20;
        static readonly Regex OlayDeseni = new Regex("^[a-z0-9_]{1,40}$");
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// The same seven keys, in the same order, as the object TanilamaJson writes.
        /// </summary>
        internal static readonly string[] TanilamaAnahtarlari = { "surum", "isletim", "sunucu", "telefon", "yazma", "abonelik", "olaylar" };

        internal static bool OlayKoduGecerli(string kod) { return kod != null && OlayDeseni.IsMatch(kod); }

        // Önek + temizlenmiş ek: küçük harfe çevir; a-z 0-9 _ kalır, başka her
        // karakter tek _; boşsa "bilinmiyor"; toplam en çok 40.
        internal static string OlayKodu(string onek, string ek) {
            StringBuilder temiz = new StringBuilder();
            string bu = (ek ?? "").ToLowerInvariant();
            for (int i = 0; i < bu.Length; i++) {
                char c = bu[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
                temiz.Append(ok ? c : '_');
            }
            // onek is not cleaned, so the result matches OlayDeseni only if the prefix does; e.g.
            // onek "hata_" with ek "Zaman Aşımı" gives "hata_zaman_a__m_", since the space, ş and
            // ı each become _.
            string kod = onek + (temiz.Length > 0 ? temiz.ToString() : "bilinmiyor");
            // Cutting at 40 stays within the {1,40} length that OlayDeseni accepts.
            return kod.Length > 40 ? kod.Substring(0, 40) : kod;
        }

        internal static string TurKodu(string tur) {
            // Only these display or code spellings map; anything else, null included, is sent as
            // hata.
            if (tur == "Soru" || tur == "soru") return "soru";
            if (tur == "Öneri" || tur == "oneri") return "oneri";
            if (tur == "Barkod" || tur == "barkod") return "barkod";
            return "hata";
        }

        static string Sec(string deger, string varsayilan, params string[] izinli) {
            // Exact, case-sensitive match; null or an unlisted value returns the default.
            foreach (string p in izinli) if (p == deger) return p;
            return varsayilan;
        }

        // İzin verilmeyen karakterler çıkarılır, kırpılır, uzunluk sınırlanır;
        // boşsa varsayılan.
        static string Temizle(string s, string disarida, int enCok, string varsayilan) {
            if (s == null) return varsayilan;
            // disarida is a pattern of characters to delete; e.g. Surum "v1.2 beta" with
            // [^0-9A-Za-z.+-] becomes "v1.2beta". The second Trim removes spaces exposed by the
            // cut.
            s = Regex.Replace(s, disarida, "");
            s = s.Trim();
            if (s.Length > enCok) s = s.Substring(0, enCok).Trim();
            return s.Length > 0 ? s : varsayilan;
        }

        // UTC, ms'siz, sonu Z (olay zaman damgası).
        internal static string Iso(DateTime z) {
            // A DateTime of Unspecified kind is treated as local by ToUniversalTime before
            // formatting.
            return z.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        // Tanılama → en çok 4 KB JSON: izinli anahtarlar, bilinen değerler
        // (bilinmeyen değer varsayılana düşer), geçerli olaylardan en çok 20
        // (sınırı aşarsa her seferinde en sondaki atılır; boş kalırsa []).
        internal static string TanilamaJson(TanilamaBilgisi t) {
            // A null input still yields a full object built from defaults.
            if (t == null) t = new TanilamaBilgisi();
            JavaScriptSerializer j = new JavaScriptSerializer();
            List<OlayKaydi> olaylar = new List<OlayKaydi>();
            // Keeps the first 20 valid events in input order; null entries and bad codes are
            // skipped without using up the quota.
            if (t.Olaylar != null) foreach (OlayKaydi k in t.Olaylar)
                if (k != null && OlayKoduGecerli(k.Kod) && olaylar.Count < OlayEnCok) olaylar.Add(k);
            // Free-text fields are quoted by JavaScriptSerializer; the enumerated fields come from
            // fixed word lists and go between plain quotes.
            string govde = "{\"surum\":" + j.Serialize(Temizle(t.Surum, "[^0-9A-Za-z.+-]", 20, "0"))
                + ",\"isletim\":" + j.Serialize(Temizle(t.Isletim, "[^0-9A-Za-z .()_-]", 60, "Windows"))
                + ",\"sunucu\":\"" + Sec(t.Sunucu, "yok", "bagli", "yok") + "\""
                + ",\"telefon\":\"" + Sec(t.Telefon, "eslesmemis", "bagli", "okuyucu_kapali", "eslesmemis") + "\""
                + ",\"yazma\":\"" + Sec(t.Yazma, "kapali", "acik", "kapali") + "\""
                + ",\"abonelik\":\"" + Sec(t.Abonelik, "deneme", "deneme", "ucretli", "bitti") + "\""
                + ",\"olaylar\":[";
            // Rebuilds the whole text each round and drops the last event until the UTF-8 size is
            // at most 4096 bytes; once no events are left the text is returned as it stands.
            while (true) {
                StringBuilder s = new StringBuilder(govde);
                for (int i = 0; i < olaylar.Count; i++)
                    s.Append(i > 0 ? "," : "").Append("{\"kod\":\"").Append(olaylar[i].Kod)
                        .Append("\",\"zaman\":\"").Append(Iso(olaylar[i].Zaman)).Append("\"}");
                string cikti = s.Append("]}").ToString();
                if (Utf8.GetByteCount(cikti) <= TanilamaEnCokBayt || olaylar.Count == 0) return cikti;
                olaylar.RemoveAt(olaylar.Count - 1);
            }
        }

        /// <summary>
        /// A fresh GUID in N format, 32 hex digits, per call.
        /// </summary>
        internal static string YeniSinir() { return "----SeldeTor" + Guid.NewGuid().ToString("N"); }

        // multipart/form-data gövdesi: konu, tur, metin, kaynak=program,
        // tanılama (null iken hiç gönderilmez) ve ekler[] (görüntüler).
        internal static byte[] Govde(string sinir, string konu, string tur, string metin,
                                     string tanilama, IList<DestekEki> ekler) {
            // Parts are written in a fixed order with values as raw UTF-8; a null tanilama omits
            // its part entirely, while null konu or metin are sent empty.
            using (MemoryStream o = new MemoryStream()) {
                Alan(o, sinir, "konu", konu ?? "");
                Alan(o, sinir, "tur", TurKodu(tur));
                Alan(o, sinir, "metin", metin ?? "");
                Alan(o, sinir, "kaynak", "program");
                if (tanilama != null) Alan(o, sinir, "tanilama", tanilama);
                if (ekler != null) {
                    int sira = 0;
                    foreach (DestekEki e in ekler) {
                        // Null entries and entries without data are skipped without using a slot;
                        // only the first three usable ones are sent, numbered 1 to 3 for DosyaAdi.
                        if (e == null || e.Veri == null || sira >= EkEnCok) continue;
                        sira++;
                        // Any type other than exactly image/jpeg is labelled PNG, matching the
                        // extension DosyaAdi picks.
                        string tur2 = e.Tur == "image/jpeg" ? "image/jpeg" : "image/png";
                        Yaz(o, "--" + sinir + "\r\n");
                        Yaz(o, "Content-Disposition: form-data; name=\"ekler[]\"; filename=\""
                            + DosyaAdi(e.Ad, tur2, sira) + "\"\r\n");
                        Yaz(o, "Content-Type: " + tur2 + "\r\n\r\n");
                        o.Write(e.Veri, 0, e.Veri.Length);
                        Yaz(o, "\r\n");
                    }
                }
                // The closing boundary with trailing -- ends the body; each part before it ends
                // with CRLF.
                Yaz(o, "--" + sinir + "--\r\n");
                return o.ToArray();
            }
        }

        static void Yaz(Stream s, string t) { byte[] b = Utf8.GetBytes(t); s.Write(b, 0, b.Length); }

        static void Alan(Stream s, string sinir, string ad, string deger) {
            Yaz(s, "--" + sinir + "\r\nContent-Disposition: form-data; name=\"" + ad + "\"\r\n\r\n" + deger + "\r\n");
        }

        // Dosya adı: yol temizlenir, [A-Za-z0-9_-] dışı tek -, kırp, en çok 50,
        // boşsa goruntu-<sıra>; uzantı MIME'e göre.
        internal static string DosyaAdi(string ad, string tur, int sira) {
            // E.g. C:\foto\Ekran Görüntüsü.PNG becomes Ekran-G-r-nt-s.png: KisaAd drops the
            // folder, the extension is cut, each run of other characters becomes one dash and edge
            // dashes are trimmed.
            string temiz = KisaAd(ad ?? "");
            int n = temiz.LastIndexOf('.');
            // n > 0 leaves a leading dot alone, so ".png" becomes "-png", is trimmed to "png" and
            // ends as png.png.
            if (n > 0) temiz = temiz.Substring(0, n);
            temiz = Regex.Replace(temiz, "[^A-Za-z0-9_-]+", "-").Trim('-');
            if (temiz.Length > 50) temiz = temiz.Substring(0, 50);
            // Reached only when no allowed character survives, e.g. "ğüş.jpg" as the second
            // attachment gives goruntu-2.jpg; an empty name never gets here because KisaAd turns
            // it into Dosya.
            if (temiz.Length == 0) temiz = "goruntu-" + sira;
            return temiz + (tur == "image/jpeg" ? ".jpg" : ".png");
        }

        internal static string KisaAd(string ad) {
            if (string.IsNullOrEmpty(ad)) return "Dosya";
            // Both separators are checked so backslash and slash paths lose their folders; a name
            // ending in a separator returns empty.
            int s = Math.Max(ad.LastIndexOf('\\'), ad.LastIndexOf('/'));
            return s >= 0 ? ad.Substring(s + 1) : ad;
        }

        // Sihirli bayt denetimi: PNG / JPEG dışı null.
        internal static string GoruntuTuru(byte[] b) {
            if (b == null || b.Length < 4) return null;
            // At least 4 bytes are required even for the 3-byte JPEG check.
            if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
            if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
            return null;
        }

        internal static string BoyMetni(long n) {
            // Megabytes get one decimal with a comma, e.g. 5767168 bytes gives 5,5 MB; below that
            // kilobytes are rounded and never shown as 0, so 300 bytes reads 1 KB.
            if (n >= 1048576) return (n / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " MB";
            return Math.Max(1, (int)Math.Round(n / 1024.0)) + " KB";
        }

        // Bir dosyayı eke çevirir: adı kısalt, en çok 3 ek, sihirli bayt
        // denetimi, görüntü başına 5 MB. Hata null iken Tur/Veri doludur.
        internal static DestekEki DosyaEki(string ad, byte[] veri, int mevcut, out string hata) {
            hata = null;
            string temiz = KisaAd(ad);
            // Checks run in order: slot count, then content type from the leading bytes, then
            // size; a null veri fails as a type error, and the name's extension is never
            // consulted.
            if (mevcut >= EkEnCok) { hata = "En çok 3 görüntü eklenebilir."; return null; }
            string tur = GoruntuTuru(veri);
            if (tur == null) { hata = temiz + ": yalnız PNG ya da JPG."; return null; }
            if (veri.Length > EkEnCokBayt) { hata = temiz + " " + BoyMetni(veri.Length) + "; her görüntü en çok 5 MB."; return null; }
            return new DestekEki { Ad = temiz, Tur = tur, Veri = veri };
        }

        // En çok 5 MB'lık PNG; aşarsa JPG (kalite 80), sonra aşamalı küçültme.
        internal static byte[] GoruntuKodla(System.Drawing.Image img, out string tur) {
            using (MemoryStream o = new MemoryStream()) {
                // PNG is kept when it fits; otherwise JPEG is tried at full size first.
                img.Save(o, System.Drawing.Imaging.ImageFormat.Png);
                byte[] png = o.ToArray();
                if (png.Length <= EkEnCokBayt) { tur = "image/png"; return png; }
            }
            tur = "image/jpeg";
            byte[] bu = Jpeg(img);
            double oran = 1;
            for (int d = 0; d < 12 && bu.Length > EkEnCokBayt; d++) {
                // Scale is cumulative against the original and each pass redraws from img; the
                // step is at most 0.85 and aims just below the limit by area. E.g. a 20 MiB JPEG
                // gives sqrt(5/20)·0.95 = 0.475, so 4000×3000 becomes 1900×1425.
                oran *= Math.Min(0.85, Math.Sqrt((double)EkEnCokBayt / bu.Length) * 0.95);
                // Sides never go below 16 pixels; the 24-bit bitmap has no alpha channel.
                int w = Math.Max(16, (int)(img.Width * oran)), h = Math.Max(16, (int)(img.Height * oran));
                using (Bitmap k = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb)) {
                    using (Graphics g = Graphics.FromImage(k)) {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, new System.Drawing.Rectangle(0, 0, w, h));
                    }
                    bu = Jpeg(k);
                }
            }
            // After 12 passes the last JPEG is returned whatever its size, so a caller needing the
            // limit checks the length.
            return bu;
        }

        static byte[] Jpeg(System.Drawing.Image img) {
            System.Drawing.Imaging.ImageCodecInfo enk = null;
            // Takes the last encoder whose format id is JPEG; without one, Save uses default JPEG
            // settings and quality 80 is not applied.
            foreach (System.Drawing.Imaging.ImageCodecInfo a in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
                if (a.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) enk = a;
            using (MemoryStream o = new MemoryStream())
            using (System.Drawing.Imaging.EncoderParameters p = new System.Drawing.Imaging.EncoderParameters(1)) {
                p.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
                if (enk != null) img.Save(o, enk, p); else img.Save(o, System.Drawing.Imaging.ImageFormat.Jpeg);
                return o.ToArray();
            }
        }

        internal static DestekSonucu Yanit(int durum, Dictionary<string, object> v) {
            DestekSonucu r = new DestekSonucu { Durum = durum };
            // ok counts only as a real boolean true; a string "true" or a number fails.
            object p; bool ok = v != null && v.TryGetValue("ok", out p) && p is bool && (bool)p;
            // Both a 200 or 201 status and ok are needed; No can still be null when neither no nor
            // id has a valid form.
            if ((durum == 200 || durum == 201) && ok) { r.Tamam = true; r.No = NoMetni(v); return r; }
            // On failure the server's kod and alan are kept for tracing, but the message comes
            // only from HataMetni.
            r.Kod = Deger(v, "kod"); r.Alan = Deger(v, "alan");
            r.Hata = HataMetni(durum, r.Kod, r.Alan);
            return r;
        }

        static string Deger(Dictionary<string, object> v, string ad) {
            object o;
            // Non-string values are converted with the invariant culture, e.g. a numeric id 42
            // becomes "42".
            return v != null && v.TryGetValue(ad, out o) && o != null ? Convert.ToString(o, CultureInfo.InvariantCulture) : null;
        }

        // No: biçim her zaman denetlenir — no → id → null.
        internal static string NoMetni(Dictionary<string, object> v) {
            string no = Deger(v, "no");
            // E.g. no "t-5" gives T-5, no "17" gives T-17, and an invalid no with id 9 gives T-9.
            if (no != null && Regex.IsMatch(no, "^[A-Za-z]{1,3}-[0-9]{1,12}$")) return no.ToUpperInvariant();
            if (no != null && Regex.IsMatch(no, "^[0-9]{1,12}$")) return "T-" + no;
            string id = Deger(v, "id");
            if (id != null && Regex.IsMatch(id, "^[0-9]{1,12}$")) return "T-" + id;
            return null;
        }

        // Türkçe kullanıcı iletileri; sunucu metni kullanıcıya gösterilmez.
        internal static string HataMetni(int durum, string kod, string alan) {
            // Status 0 means a transport failure; for 400, alan picks the message and both ekler
            // and ekler[] are accepted; any unlisted status gets the generic text with its number.
            switch (durum) {
                case 0: return "Sunucuya bağlanılamıyor; talebiniz gönderilmedi. Bağlantı gelince yeniden deneyin, yazdıklarınız silinmedi.";
                case 400:
                    if (alan == "konu") return "Konu geçersiz: boş olamaz, en çok 150 karakter.";
                    if (alan == "metin") return "Mesaj geçersiz: boş olamaz, en çok 4000 karakter.";
                    if (alan == "tur") return "Tür geçersiz: Soru, Hata, Öneri ya da Barkod seçin.";
                    if (alan == "ekler" || alan == "ekler[]") return "Görüntüler kabul edilmedi: PNG ya da JPG, en çok 3 tane, her biri en çok 5 MB.";
                    if (alan == "tanilama") return "Tanılama bilgisi kabul edilmedi; işaretini kaldırıp yeniden deneyin.";
                    return "Talep geçersiz; alanları denetleyip yeniden deneyin.";
                case 401: return "Oturumunuz kapanmış; talep gönderilmedi. Programda yeniden giriş yapın, yazdıklarınız silinmedi.";
                case 403: return "Güvenlik denetimi geçmedi; yeniden deneyin.";
                case 413: return "Görüntüler çok büyük; daha az ya da daha küçük görüntü ekleyin.";
                case 429: return "Çok sık talep gönderildi; birkaç dakika sonra yeniden deneyin.";
                default: return "Sunucu talebi alamadı (" + durum + "); biraz sonra yeniden deneyin. Yazdıklarınız silinmedi.";
            }
        }
    }
}
