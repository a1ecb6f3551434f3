/*
 * Reads, writes, checks and applies a page template made of slots (each with a kind, an optional
 * back side and a size) and faces (each putting one slot's side at a page position, scale and
 * angle). Coz turns JSON text or an already-deserialized dictionary into a Sablon, then runs
 * Dogrula, so a Sablon it returns has passed every check; Yaz does the reverse. Uygula moves the
 * placements of an existing fit result to the template's positions and hands items with no usable
 * face to Sigdir.Yerlestir. BelgeleriDagit sets each document item's slot, and Uygula's per-slot
 * counter then picks the matching page face. Esle, DolanYerSayisi, SayfaSayisi and Ozet report how
 * items match and fill the template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace SeldeTor
{
    internal sealed class Sablon
    {
        /// <summary>
        /// Coz rejects any "v" other than this value, and Yaz always writes it.
        /// </summary>
        public const int Surum = 1;
        /// <summary>
        /// Dogrula rejects templates with more slots than this.
        /// </summary>
        public const int EnCokYuva = 20;
        /// <summary>
        /// Face page indexes are zero-based and must stay below this; SayfaSayisi also caps its
        /// count at it.
        /// </summary>
        public const int EnCokSayfa = 20;

        public int V = Surum;
        /// <summary>
        /// Only "alt" and "ayri" pass Dogrula.
        /// </summary>
        public string Yerlesim = "alt";
        public List<SablonYuvasi> Yuvalar = new List<SablonYuvasi>();
        public List<SablonYuzu> Yuzler = new List<SablonYuzu>();

        public SigdirDuzen Duzen
        {
            // Any value other than "ayri", including null, maps to Alt.
            get { return Yerlesim == "ayri" ? SigdirDuzen.Ayri : SigdirDuzen.Alt; }
        }

        /// <summary>
        /// Carries a user-facing message out of the nested checks in Coz to its single catch, which
        /// turns it into the out error.
        /// </summary>
        private sealed class SablonHatasi : Exception
        {
            public SablonHatasi(string ileti) : base(ileti) { }
        }

        /// <summary>
        /// The input is either JSON text or an already-deserialized dictionary. On failure it
        /// returns null and sets hata; on success hata stays null.
        /// </summary>
        public static Sablon Coz(object veri, out string hata)
        {
            hata = null;
            if (veri is string)
            {
                try
                {
                    JavaScriptSerializer json = new JavaScriptSerializer();
                    // Lifts the serializer's default length limit so large templates still parse.
                    json.MaxJsonLength = int.MaxValue;
                    veri = json.DeserializeObject((string)veri);
                }
                catch (Exception)
                {
                    hata = "Şablon okunamadı.";
                    return null;
                }
            }
            // A JSON array or scalar at the root fails this cast and is reported as invalid.
            IDictionary<string, object> kok = veri as IDictionary<string, object>;
            if (kok == null)
            {
                hata = "Şablon geçersiz.";
                return null;
            }
            try
            {
                Sablon s = new Sablon();
                long v;
                // TamSayi accepts only whole numbers, so 1.0 passes but 1.5 or "1" fails.
                if (!TamSayi(Al(kok, "v"), out v) || v != Surum)
                    throw new SablonHatasi("Şablon sürümü " + Surum + " olmalı.");
                s.V = (int)v;
                s.Yerlesim = Al(kok, "yerlesim") as string;
                System.Collections.IList yuvalar = Al(kok, "yuvalar") as System.Collections.IList;
                System.Collections.IList yuzler = Al(kok, "yuzler") as System.Collections.IList;
                if (yuvalar == null || yuzler == null)
                    throw new SablonHatasi("Şablonun yuva ya da yüz listesi yok.");
                for (int i = 0; i < yuvalar.Count; i++)
                {
                    IDictionary<string, object> d = yuvalar[i] as IDictionary<string, object>;
                    if (d == null)
                        throw new SablonHatasi((i + 1) + ". yuva geçersiz.");
                    SablonYuvasi y = new SablonYuvasi();
                    y.Tur = Al(d, "tur") as string;
                    // Only a real boolean true sets Arka; a missing value or the string "true"
                    // leaves it false.
                    y.Arka = Al(d, "arka") is bool && (bool)Al(d, "arka");
                    object boyut = Al(d, "boyut");
                    // A list is read as card width and height and a string as a document size; the
                    // kind is not checked here, so Dogrula decides which one must be present.
                    System.Collections.IList kb = boyut as System.Collections.IList;
                    if (kb != null)
                    {
                        y.KartBoyut = new double[kb.Count];
                        for (int k = 0; k < kb.Count; k++)
                            if (!Sayi(kb[k], out y.KartBoyut[k]))
                                throw new SablonHatasi((i + 1) + ". yuvanın boyutu geçersiz.");
                    }
                    else
                    {
                        y.BelgeBoyut = boyut as string;
                    }
                    s.Yuvalar.Add(y);
                }
                for (int i = 0; i < yuzler.Count; i++)
                {
                    IDictionary<string, object> d = yuzler[i] as IDictionary<string, object>;
                    SablonYuzu z = new SablonYuzu();
                    long oge, sayfa;
                    // With no slots at all, any non-negative slot index passes here; Dogrula then
                    // allows the faces sayfa, on and arka for it.
                    if (d == null || !TamSayi(Al(d, "oge"), out oge) || !TamSayi(Al(d, "sayfa"), out sayfa)
                        || oge < 0 || (yuvalar.Count > 0 && oge >= yuvalar.Count) || sayfa < 0 || sayfa >= EnCokSayfa
                        || !Sayi(Al(d, "x"), out z.X) || !Sayi(Al(d, "y"), out z.Y)
                        || !Sayi(Al(d, "olcek"), out z.Olcek) || !Sayi(Al(d, "aci"), out z.Aci))
                        throw new SablonHatasi((i + 1) + ". yüz geçersiz.");
                    z.Oge = (int)oge;
                    z.Sayfa = (int)sayfa;
                    z.Yuz = Al(d, "yuz") as string;
                    s.Yuzler.Add(z);
                }
                // Runs the full set of rules on the built object, so range checks on position,
                // scale and angle happen only there.
                string sorun = Dogrula(s);
                if (sorun != null)
                    throw new SablonHatasi(sorun);
                return s;
            }
            catch (SablonHatasi ex)
            {
                hata = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Produces JSON that Coz reads back; the size field follows the slot kind and is null for
        /// kimlik slots.
        /// </summary>
        public static string Yaz(Sablon s)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["v"] = Surum;
            d["yerlesim"] = s.Yerlesim;
            List<object> yuvalar = new List<object>();
            foreach (SablonYuvasi y in s.Yuvalar)
            {
                Dictionary<string, object> e = new Dictionary<string, object>();
                e["tur"] = y.Tur;
                e["arka"] = y.Arka;
                if (y.Tur == "kart")
                    e["boyut"] = y.KartBoyut;
                else if (y.Tur == "belge")
                    e["boyut"] = y.BelgeBoyut;
                else
                    e["boyut"] = null;
                yuvalar.Add(e);
            }
            d["yuvalar"] = yuvalar;
            List<object> yuzler = new List<object>();
            foreach (SablonYuzu z in s.Yuzler)
            {
                Dictionary<string, object> e = new Dictionary<string, object>();
                e["oge"] = z.Oge;
                e["yuz"] = z.Yuz;
                e["sayfa"] = z.Sayfa;
                e["x"] = z.X;
                e["y"] = z.Y;
                e["olcek"] = z.Olcek;
                e["aci"] = z.Aci;
                yuzler.Add(e);
            }
            d["yuzler"] = yuzler;
            JavaScriptSerializer json = new JavaScriptSerializer();
            json.MaxJsonLength = int.MaxValue;
            return json.Serialize(d);
        }

        /// <summary>
        /// Returns the first problem as a message with one-based slot and face numbers, or null
        /// when every rule holds.
        /// </summary>
        public static string Dogrula(Sablon s)
        {
            if (s == null)
                return "Şablon yok.";
            if (s.Yerlesim != "alt" && s.Yerlesim != "ayri")
                return "Yerleşim alt ya da ayrı olmalı.";
            if (s.Yuvalar == null)
                return "Şablonda yuva listesi yok.";
            if (s.Yuvalar.Count > EnCokYuva)
                return "Bir şablonda en çok " + EnCokYuva + " yuva olabilir.";
            for (int i = 0; i < s.Yuvalar.Count; i++)
            {
                SablonYuvasi y = s.Yuvalar[i];
                string ad = (i + 1) + ". yuva";
                if (y == null || (y.Tur != "kimlik" && y.Tur != "kart" && y.Tur != "belge"))
                    return ad + ": tür kimlik, kart ya da belge olmalı.";
                // A card needs exactly two sizes, each from 20 to 300 inclusive; for example
                // {85.6, 54} passes and {10, 54} fails.
                if (y.Tur == "kart" && (y.KartBoyut == null || y.KartBoyut.Length != 2
                    || !Aralikta(y.KartBoyut[0], 20, 300) || !Aralikta(y.KartBoyut[1], 20, 300)))
                    return ad + ": kart ölçüsü 20 ile 300 mm arasında olmalı.";
                if (y.Tur == "belge" && y.BelgeBoyut != "tam" && y.BelgeBoyut != "yarim" && y.BelgeBoyut != "ceyrek")
                    return ad + ": belge boyu tam, yarım ya da çeyrek olmalı.";
            }
            if (s.Yuzler == null)
                return "Şablonda yüz listesi yok.";
            // Holds "slot/face" keys so the same front or back of a slot is placed only once.
            HashSet<string> gorulen = new HashSet<string>();
            for (int i = 0; i < s.Yuzler.Count; i++)
            {
                SablonYuzu z = s.Yuzler[i];
                string ad = (i + 1) + ". yüz";
                if (z == null || z.Oge < 0 || (s.Yuvalar.Count > 0 && z.Oge >= s.Yuvalar.Count))
                    return ad + ": yuvası yok.";
                SablonYuvasi y = s.Yuvalar.Count > 0 ? s.Yuvalar[z.Oge] : null;
                // With no slots, any of the three faces fits. A document slot takes only "sayfa"
                // faces; other slots take "on", and "arka" only when the slot has a back.
                bool uygun = y == null ? z.Yuz == "sayfa" || z.Yuz == "on" || z.Yuz == "arka"
                    : y.Tur == "belge" ? z.Yuz == "sayfa" : z.Yuz == "on" || (z.Yuz == "arka" && y.Arka);
                if (!uygun)
                    return ad + ": " + (z.Oge + 1) + ". yuvada " + (z.Yuz ?? "(boş)") + " yüzü olamaz.";
                // "sayfa" faces skip this check, so a document slot may own several pages; a
                // second "on" for slot 0 fails.
                if (z.Yuz != "sayfa" && !gorulen.Add(z.Oge + "/" + z.Yuz))
                    return ad + ": " + (z.Oge + 1) + ". yuvanın bu yüzü iki kez yerleşmiş.";
                // Sayfa is zero-based, so the message's range 1 to 20 matches stored values 0 to
                // 19.
                if (z.Sayfa < 0 || z.Sayfa >= EnCokSayfa)
                    return ad + ": sayfa 1 ile " + EnCokSayfa + " arasında olmalı.";
                if (!Aralikta(z.X, -50, 260) || !Aralikta(z.Y, -50, 350))
                    return ad + ": sayfanın dışında.";
                if (!Aralikta(z.Olcek, 0.2, 3))
                    return ad + ": ölçek 0,2 ile 3 arasında olmalı.";
                // The angle range is half-open: 0 passes but 360 is rejected.
                if (!Aralikta(z.Aci, 0, 360) || z.Aci == 360)
                    return ad + ": açı 0 ile 360 derece arasında olmalı.";
            }
            return null;
        }

        /// <summary>
        /// Builds a new result and leaves the given one unchanged; if any input is null, the
        /// original result is returned as is. Each item whose SablonOge points at a slot of the
        /// matching kind is placed on that slot's faces, and every other item goes to the leftover
        /// list.
        /// </summary>
        public static SigdirSonuc Uygula(SigdirSonuc sonuc, IList<SigdirOge> ogeler, Sablon s)
        {
            if (sonuc == null || ogeler == null || s == null || s.Yuvalar == null || s.Yuzler == null)
                return sonuc;
            SigdirSonuc yeni = new SigdirSonuc();
            List<SigdirOge> kalan = new List<SigdirOge>();
            Dictionary<int, int> kullanilan = new Dictionary<int, int>();
            foreach (SigdirOge o in ogeler)
            {
                int n = o.SablonOge;
                SablonYuvasi yuva = n >= 0 && n < s.Yuvalar.Count ? s.Yuvalar[n] : null;
                // When the template has slots, the item's kind (anything other than kimlik or kart
                // counts as belge) must equal the slot's kind; without slots any non-negative
                // index passes.
                if (n < 0 || (s.Yuvalar.Count > 0 && (yuva == null || YuvaTuru(o.Tur) != yuva.Tur)))
                {
                    kalan.Add(o);
                    continue;
                }
                // sira is how many earlier items used this slot: 0 for the first, 1 for the
                // second, and so on.
                int sira;
                kullanilan.TryGetValue(n, out sira);
                kullanilan[n] = sira + 1;
                bool kondu = false;
                int sayfaSira = 0;
                foreach (SablonYuzu z in s.Yuzler)
                {
                    if (z == null || z.Oge != n || z.Sayfa < 0 || z.Sayfa >= EnCokSayfa)
                        continue;
                    string yuz;
                    if (o.Tur == "belge")
                    {
                        // The nth document item on a slot takes the nth "sayfa" face of that slot.
                        // For example, the third item with slot 2 uses slot 2's third sayfa face.
                        if (z.Yuz != "sayfa" || sayfaSira++ != sira)
                            continue;
                        yuz = "belge";
                    }
                    else
                    {
                        // Cards and ID items use only the first item on a slot; later items on the
                        // same slot stay unplaced and go to the leftover list.
                        if (sira > 0 || (z.Yuz != "on" && z.Yuz != "arka"))
                            continue;
                        yuz = z.Yuz;
                    }
                    // Sizes come from the item's placement in the given result; without one the
                    // face is skipped.
                    SigdirYerlesim eski = Bul(sonuc, o, yuz);
                    if (eski == null)
                        continue;
                    // A non-positive scale is treated as 1. Width becomes old width / old scale *
                    // new scale: 85.6 mm at scale 1 with a template scale of 0.5 gives 42.8 mm.
                    double olcek = z.Olcek > 0 ? z.Olcek : 1.0;
                    double eskiOlcek = eski.Olcek > 0 ? eski.Olcek : 1.0;
                    // Pads with empty faces up to the template page, so face indexes line up with
                    // Sayfa values.
                    while (yeni.Yuzler.Count <= z.Sayfa)
                        yeni.Yuzler.Add(new SigdirYuz());
                    yeni.Yuzler[z.Sayfa].Yerlesimler.Add(new SigdirYerlesim
                    {
                        Oge = o, Yuz = yuz, XMm = z.X, YMm = z.Y,
                        GenislikMm = eski.GenislikMm / eskiOlcek * olcek,
                        YukseklikMm = eski.YukseklikMm / eskiOlcek * olcek,
                        Olcek = olcek, Aci = z.Aci
                    });
                    kondu = true;
                }
                if (!kondu)
                    kalan.Add(o);
            }
            if (kalan.Count > 0)
            {
                // Leftover items are laid out by Sigdir.Yerlestir using the template's layout, and
                // their faces come after the template faces.
                SigdirSonuc ek = Sigdir.Yerlestir(kalan, s.Duzen);
                yeni.Yuzler.AddRange(ek.Yuzler);
            }
            // Counts only faces that have placements, while the sheet count below also counts
            // padded empty faces.
            foreach (SigdirYuz y in yeni.Yuzler)
                if (y.Yerlesimler.Count > 0)
                    yeni.Sayfa++;
            // Two faces per sheet, rounded up: 3 faces give (3+1)/2 = 2 sheets.
            yeni.Kagit = (yeni.Yuzler.Count + 1) / 2;
            return yeni;
        }

        /// <summary>
        /// Matches by object identity and face name, returning the first hit across all faces.
        /// </summary>
        private static SigdirYerlesim Bul(SigdirSonuc sonuc, SigdirOge o, string yuz)
        {
            foreach (SigdirYuz y in sonuc.Yuzler)
                foreach (SigdirYerlesim e in y.Yerlesimler)
                    if (ReferenceEquals(e.Oge, o) && e.Yuz == yuz)
                        return e;
            return null;
        }

        /// <summary>
        /// Each type takes the first free slot of its kind in slot order, or -1. Types [kart, kart]
        /// with slots [kimlik, kart] give [1, -1].
        /// </summary>
        public static int[] Esle(Sablon s, List<string> turler)
        {
            int[] esleme = new int[turler.Count];
            // With no template the array is empty, so the loop never reads s.Yuvalar.
            bool[] dolu = new bool[s != null && s.Yuvalar != null ? s.Yuvalar.Count : 0];
            for (int i = 0; i < turler.Count; i++)
            {
                esleme[i] = -1;
                string tur = YuvaTuru(turler[i]);
                for (int j = 0; j < dolu.Length; j++)
                {
                    if (dolu[j] || s.Yuvalar[j] == null || s.Yuvalar[j].Tur != tur)
                        continue;
                    dolu[j] = true;
                    esleme[i] = j;
                    break;
                }
            }
            return esleme;
        }

        /// <summary>
        /// True only when all document slots share one size and together own more than one "sayfa"
        /// face. It expects s and its slot list to be non-null.
        /// </summary>
        public static bool BelgeTekrari(Sablon s)
        {
            string boy = null;
            int yer = 0;
            for (int j = 0; j < s.Yuvalar.Count; j++)
            {
                SablonYuvasi y = s.Yuvalar[j];
                if (y == null || y.Tur != "belge")
                    continue;
                if (boy != null && boy != y.BelgeBoyut)
                    return false;
                boy = y.BelgeBoyut;
                yer += SayfaYuzu(s, j);
            }
            return yer > 1;
        }

        /// <summary>
        /// Lists each document slot once per "sayfa" face it owns; a slot 1 with two faces and a
        /// slot 3 with one give [1, 1, 3]. Document items take these in order, and extra ones get
        /// -1. Uygula's per-slot counter then sends the two slot-1 items to that slot's first and
        /// second sayfa faces.
        /// </summary>
        public static void BelgeleriDagit(Sablon s, List<SigdirOge> ogeler)
        {
            List<int> yerler = new List<int>();
            for (int j = 0; j < s.Yuvalar.Count; j++)
            {
                if (s.Yuvalar[j] == null || s.Yuvalar[j].Tur != "belge")
                    continue;
                for (int k = SayfaYuzu(s, j); k > 0; k--)
                    yerler.Add(j);
            }
            int i = 0;
            foreach (SigdirOge o in ogeler)
                if (o.Tur == "belge")
                    o.SablonOge = i < yerler.Count ? yerler[i++] : -1;
        }

        public static int YerSayisi(Sablon s)
        {
            return s != null && s.Yuzler != null ? s.Yuzler.Count : 0;
        }

        /// <summary>
        /// yuzler[i] is the number of sides of the item of type turler[i], and the list must be at
        /// least as long as turler.
        /// </summary>
        public static int DolanYerSayisi(Sablon s, List<string> turler, List<int> yuzler)
        {
            if (s == null || s.Yuvalar == null || s.Yuzler == null)
                return 0;
            int[] esleme = Esle(s, turler);
            bool tekrar = BelgeTekrari(s);
            int dolu = 0, belgeSayfasi = 0, belgeYeri = 0;
            for (int i = 0; i < esleme.Length; i++)
            {
                // When document slots repeat one size, document items are pooled: their pages are
                // summed and capped by all document page faces together, whatever Esle matched.
                if (YuvaTuru(turler[i]) == "belge" && tekrar)
                {
                    belgeSayfasi += yuzler[i];
                    continue;
                }
                int j = esleme[i];
                if (j < 0)
                    continue;
                if (s.Yuvalar[j].Tur == "belge")
                {
                    // A matched document fills at most as many places as its slot has sayfa faces:
                    // 3 pages into a 2-face slot count 2.
                    dolu += Math.Min(SayfaYuzu(s, j), yuzler[i]);
                    continue;
                }
                // A front face counts when the item has at least one side, and a back face when it
                // has at least two.
                foreach (SablonYuzu z in s.Yuzler)
                    if (z != null && z.Oge == j && ((z.Yuz == "on" && yuzler[i] > 0) || (z.Yuz == "arka" && yuzler[i] > 1)))
                        dolu++;
            }
            if (tekrar)
            {
                for (int j = 0; j < s.Yuvalar.Count; j++)
                    if (s.Yuvalar[j] != null && s.Yuvalar[j].Tur == "belge")
                        belgeYeri += SayfaYuzu(s, j);
                dolu += Math.Min(belgeSayfasi, belgeYeri);
            }
            return dolu;
        }

        /// <summary>
        /// Pages needed: the highest zero-based page index plus one, at least 1 and at most
        /// EnCokSayfa. Faces on pages 0 and 2 give 3.
        /// </summary>
        public static int SayfaSayisi(Sablon s)
        {
            int n = 1;
            if (s != null && s.Yuzler != null)
                foreach (SablonYuzu z in s.Yuzler)
                    if (z != null)
                        n = Math.Max(n, Math.Min(EnCokSayfa, z.Sayfa + 1));
            return n;
        }

        /// <summary>
        /// Gives counts such as "1 kimlik · 2 kart · 3 sayfa", leaving out zero counts.
        /// </summary>
        public static string Ozet(Sablon s)
        {
            if (s == null || s.Yuvalar == null)
                return "";
            int kimlik = 0, kart = 0, belge = 0;
            foreach (SablonYuvasi y in s.Yuvalar)
            {
                if (y == null)
                    continue;
                // Any kind other than kimlik or kart, including invalid ones, is counted as belge.
                if (y.Tur == "kimlik")
                    kimlik++;
                else if (y.Tur == "kart")
                    kart++;
                else
                    belge++;
            }
            List<string> p = new List<string>();
            if (kimlik > 0)
                p.Add(kimlik + " kimlik");
            if (kart > 0)
                p.Add(kart + " kart");
            if (belge > 0)
                p.Add(belge + " belge");
            p.Add(SayfaSayisi(s) + " sayfa");
            return string.Join(" · ", p.ToArray());
        }

        /// <summary>
        /// Counts the "sayfa" faces that point at the given slot, that is, how many document pages
        /// it can hold.
        /// </summary>
        private static int SayfaYuzu(Sablon s, int yuva)
        {
            int n = 0;
            foreach (SablonYuzu z in s.Yuzler)
                if (z != null && z.Oge == yuva && z.Yuz == "sayfa")
                    n++;
            return n;
        }

        private static string YuvaTuru(string tur)
        {
            return tur == "kimlik" || tur == "kart" ? tur : "belge";
        }

        private static bool Aralikta(double x, double enAz, double enCok)
        {
            // Both bounds are inclusive, and NaN is rejected because it would fail every
            // comparison anyway.
            return !double.IsNaN(x) && x >= enAz && x <= enCok;
        }

        /// <summary>
        /// A missing key gives null, which the callers' type checks then reject or treat as absent.
        /// </summary>
        private static object Al(IDictionary<string, object> d, string ad)
        {
            object o;
            return d.TryGetValue(ad, out o) ? o : null;
        }

        private static bool TamSayi(object o, out long n)
        {
            n = 0;
            double x;
            // Rejects fractions and magnitudes beyond int range, so the later int casts in Coz
            // cannot overflow.
            if (!Sayi(o, out x) || x != Math.Floor(x) || Math.Abs(x) > int.MaxValue)
                return false;
            n = (long)x;
            return true;
        }

        private static bool Sayi(object o, out double x)
        {
            x = 0;
            // Only boxed numeric types count; numeric strings and booleans are rejected.
            if (!(o is int || o is long || o is short || o is byte || o is decimal || o is double || o is float))
                return false;
            x = Convert.ToDouble(o, CultureInfo.InvariantCulture);
            // NaN and infinities are refused so that range checks see only finite values.
            return !double.IsNaN(x) && !double.IsInfinity(x);
        }
    }
}
