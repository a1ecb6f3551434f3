/*
 * Turns scan content into per-photo lists of pages for area selection, and manages a working copy
 * in which extra card items can be added, removed and restored. Calisma must run first: it copies
 * the content and records how many items were original. Every later call treats indices below that
 * count as original and indices at or above it as added. Added items have a parallel Sablonlar
 * list that holds the index of the original each one was cloned from. Every add, remove and
 * restore therefore updates both lists at the same position and then renames all added items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SeldeTor
{
    internal static class AlanSecVeri
    {
        /// <summary>
        /// Cap on the total item count, originals included. KartEkle refuses once the list reaches
        /// it, but KartGeriKoy does not check it.
        /// </summary>
        public const int EnCokOge = 40;

        public static AlanSecPlani Planla(TaramaIcerigi ic)
        {
            if (ic == null || ic.Ogeler == null) throw new ArgumentNullException("ic");
            // The photo count is the larger of the file list length and the highest page file
            // index plus one, so pages that point past the file list still get a photo. With no
            // files and no pages the plan is empty.
            int dosyaSayisi = ic.Dosyalar != null ? ic.Dosyalar.Count : 0;
            foreach (TaramaOgesi o in ic.Ogeler)
                foreach (TaramaSayfasi s in o.Sayfalar)
                    if (s.Dosya + 1 > dosyaSayisi) dosyaSayisi = s.Dosya + 1;
            AlanSecPlani plan = new AlanSecPlani();
            // Pages are gathered per photo in item order and, within an item, in this role order.
            // Pages whose role is none of these three are left out of the plan. rolBasligi must
            // stay aligned with this array by index.
            string[] rolSirasi = new string[] { "on", "arka", "sayfa" };
            string[] rolBasligi = new string[] { "ön yüzler", "arka yüzler", "belge" };
            for (int d = 0; d < dosyaSayisi; d++)
            {
                AlanSecFotografi fot = new AlanSecFotografi();
                fot.Dosya = d;
                int[] rolSayaci = new int[rolSirasi.Length];
                for (int i = 0; i < ic.Ogeler.Count; i++)
                {
                    TaramaOgesi o = ic.Ogeler[i];
                    for (int r = 0; r < rolSirasi.Length; r++)
                    {
                        string rol = rolSirasi[r];
                        for (int k = 0; k < o.Sayfalar.Count; k++)
                        {
                            TaramaSayfasi s = o.Sayfalar[k];
                            if (s.Dosya != d || !string.Equals(s.Rol, rol, StringComparison.Ordinal)) continue;
                            AlanSecSayfasi sp = new AlanSecSayfasi();
                            // OgeNo and SayfaNo are indices into the source content lists, so a
                            // plan page can be mapped back to its item and page.
                            sp.OgeNo = i;
                            sp.SayfaNo = k;
                            sp.OgeAd = o.Ad;
                            sp.Rol = s.Rol;
                            sp.Tur = o.Tur;
                            sp.Koseler = Noktalar(s.Koseler);
                            sp.Isaretli = s.Isaretli;
                            fot.Sayfalar.Add(sp);
                            rolSayaci[r]++;
                        }
                    }
                }
                int enCok = 0;
                // Picks the role with the most pages on this photo. The strict comparison gives
                // ties to the earlier role, so counts {2, 2, 0} and an empty photo both yield "ön
                // yüzler". For the second of three photos the title starts "Fotoğraf 2/3".
                for (int r = 1; r < rolSayaci.Length; r++) if (rolSayaci[r] > rolSayaci[enCok]) enCok = r;
                fot.Baslik = "Fotoğraf " + (d + 1).ToString(CultureInfo.InvariantCulture) + "/" + dosyaSayisi.ToString(CultureInfo.InvariantCulture)
                           + " · " + rolBasligi[enCok];
                plan.Fotograflar.Add(fot);
            }
            return plan;
        }

        /// <summary>
        /// Converts the four corners to the flat eight-value form, passes them to
        /// TaramaDeposu.Yatayla and converts the result back. A result that is not exactly eight
        /// values comes back as null.
        /// </summary>
        public static PointF[] Yatayla(PointF[] k)
        {
            if (k == null) return null;
            if (k.Length != 4) throw new ArgumentException("Köşeler 4 nokta olmalı.", "k");
            return Noktalar(TaramaDeposu.Yatayla(Dizi(k)));
        }

        /// <summary>
        /// Flattens the corners as x0, y0, x1, y1 and so on, so point i lands at indices 2i and
        /// 2i+1. Noktalar reverses this.
        /// </summary>
        public static double[] Dizi(PointF[] k)
        {
            if (k == null) return null;
            if (k.Length != 4) throw new ArgumentException("Köşeler 4 nokta olmalı.", "k");
            double[] r = new double[8];
            for (int i = 0; i < 4; i++) { r[i * 2] = k[i].X; r[i * 2 + 1] = k[i].Y; }
            return r;
        }

        public static AlanSecCalisma Calisma(TaramaIcerigi ic)
        {
            if (ic == null || ic.Ogeler == null) throw new ArgumentNullException("ic");
            TaramaIcerigi k = new TaramaIcerigi();
            k.BaslikJson = ic.BaslikJson;
            k.Tur = ic.Tur;
            k.Ad = ic.Ad;
            k.Filtre = ic.Filtre;
            k.ZamanMs = ic.ZamanMs;
            // This is a new list, so adding or removing items in the copy leaves the caller's list
            // intact. The item objects themselves and Dosyalar are shared, not copied.
            k.Ogeler = new List<TaramaOgesi>(ic.Ogeler);
            k.Dosyalar = ic.Dosyalar;
            k.ListeAdi = ic.ListeAdi;
            k.ListeId = ic.ListeId;
            k.EkIstek = ic.EkIstek;
            k.IsaretlenecekVar = ic.IsaretlenecekVar;
            return new AlanSecCalisma { Ic = k, IlkOgeSayisi = ic.Ogeler.Count };
        }

        /// <summary>
        /// Returns the index of the first original item of type "kimlik" or "kart" that has a front
        /// ("on") page on the given file, or -1. Added items are never chosen as templates.
        /// </summary>
        public static int Sablon(AlanSecCalisma c, int dosya)
        {
            if (c == null) throw new ArgumentNullException("c");
            for (int i = 0; i < c.IlkOgeSayisi && i < c.Ic.Ogeler.Count; i++)
            {
                TaramaOgesi o = c.Ic.Ogeler[i];
                if (o.Tur != "kimlik" && o.Tur != "kart") continue;
                if (o.Sayfalar != null)
                    foreach (TaramaSayfasi s in o.Sayfalar)
                        if (s.Dosya == dosya && s.Rol == "on") return i;
            }
            return -1;
        }

        /// <summary>
        /// Normalizes a box drawn in any direction, clamps it to 0..genislik and 0..yukseklik, and
        /// returns the corners top-left, top-right, bottom-right, bottom-left. For example, a box
        /// at x 120 with width -40 in a 100-wide image gives sol 80 and sag 100.
        /// </summary>
        internal static PointF[] CizilenKutuKoseleri(RectangleF kutu, float genislik, float yukseklik)
        {
            float sol = Math.Max(0, Math.Min(genislik, Math.Min(kutu.Left, kutu.Right)));
            float sag = Math.Max(0, Math.Min(genislik, Math.Max(kutu.Left, kutu.Right)));
            float ust = Math.Max(0, Math.Min(yukseklik, Math.Min(kutu.Top, kutu.Bottom)));
            float alt = Math.Max(0, Math.Min(yukseklik, Math.Max(kutu.Top, kutu.Bottom)));
            return new PointF[]
            {
                new PointF(sol, ust),
                new PointF(sag, ust),
                new PointF(sag, alt),
                new PointF(sol, alt)
            };
        }

        public static int KartEkle(AlanSecCalisma c, int dosya)
        {
            int kaynakNo = Sablon(c, dosya);
            // Returns -1 both when no template exists and when the list already holds EnCokOge
            // items.
            if (kaynakNo < 0 || c.Ic.Ogeler.Count >= EnCokOge) return -1;
            TaramaOgesi kaynak = c.Ic.Ogeler[kaynakNo];
            TaramaOgesi og = new TaramaOgesi();
            og.Tur = kaynak.Tur;
            // The size array is cloned so that editing the new item's size cannot change the
            // template's. BelgeBoyut is assigned as is.
            og.KartBoyut = kaynak.KartBoyut != null ? (double[])kaynak.KartBoyut.Clone() : null;
            og.BelgeBoyut = kaynak.BelgeBoyut;
            og.Sayfalar = new List<TaramaSayfasi>();
            // Only file, role and rotation are copied for each page. Corners and the marked flag
            // are not carried over from the template.
            foreach (TaramaSayfasi s in kaynak.Sayfalar)
            {
                TaramaSayfasi k = new TaramaSayfasi();
                k.Dosya = s.Dosya;
                k.Rol = s.Rol;
                k.Dondur = s.Dondur;
                og.Sayfalar.Add(k);
            }
            c.Ic.Ogeler.Add(og);
            // The Sablonlar entry is appended in step with the item, so item i's template stays at
            // Sablonlar[i - IlkOgeSayisi]. Adlandir and SablonNo rely on this alignment.
            c.Sablonlar.Add(kaynakNo);
            Adlandir(c);
            return c.Ic.Ogeler.Count - 1;
        }

        public static bool KartSil(AlanSecCalisma c, int ogeNo)
        {
            if (c == null) throw new ArgumentNullException("c");
            // Original items and out-of-range indices are refused with false, so only added items
            // can be removed.
            if (ogeNo < c.IlkOgeSayisi || ogeNo >= c.Ic.Ogeler.Count) return false;
            c.Ic.Ogeler.RemoveAt(ogeNo);
            c.Sablonlar.RemoveAt(ogeNo - c.IlkOgeSayisi);
            Adlandir(c);
            return true;
        }

        public static void KartGeriKoy(AlanSecCalisma c, int ogeNo, TaramaOgesi og, int sablon)
        {
            if (c == null) throw new ArgumentNullException("c");
            if (og == null) throw new ArgumentNullException("og");
            if (sablon < 0 || sablon >= c.IlkOgeSayisi) throw new ArgumentOutOfRangeException("sablon");
            // The position is clamped to lie between IlkOgeSayisi and the current count, so a
            // restored item never lands among the originals. With 3 originals and 5 items, ogeNo 1
            // becomes 3 and ogeNo 9 becomes 5.
            int gercekNo = Math.Max(c.IlkOgeSayisi, Math.Min(c.Ic.Ogeler.Count, ogeNo));
            c.Ic.Ogeler.Insert(gercekNo, og);
            c.Sablonlar.Insert(gercekNo - c.IlkOgeSayisi, sablon);
            Adlandir(c);
        }

        public static int SablonNo(AlanSecCalisma c, int ogeNo)
        {
            if (c == null) throw new ArgumentNullException("c");
            int sira = ogeNo - c.IlkOgeSayisi;
            if (sira < 0 || sira >= c.Sablonlar.Count) return -1;
            return c.Sablonlar[sira];
        }

        // Yalnız kullanıcının eklediği belgeler.
        public static List<TaramaOgesi> YeniOgeler(AlanSecCalisma c)
        {
            if (c == null) throw new ArgumentNullException("c");
            List<TaramaOgesi> o = new List<TaramaOgesi>();
            for (int i = c.IlkOgeSayisi; i < c.Ic.Ogeler.Count; i++) o.Add(c.Ic.Ogeler[i]);
            return o;
        }

        static void Adlandir(AlanSecCalisma c)
        {
            // The names of the original items are reserved first, both as stored and as their base
            // names, so no added item can take one.
            List<string> kullanilan = new List<string>();
            for (int i = 0; i < c.IlkOgeSayisi && i < c.Ic.Ogeler.Count; i++)
            {
                TaramaOgesi og = c.Ic.Ogeler[i];
                if (og.Ad != null) kullanilan.Add(og.Ad.Trim());
                kullanilan.Add(TabanAd(og));
            }
            // All added items are renamed from scratch on every call, numbered from 2 upward in
            // list order. Two cards cloned from a template named "Kart" become "Kart 2" and "Kart
            // 3". After the first is removed, the remaining one becomes "Kart 2".
            for (int i = c.IlkOgeSayisi; i < c.Ic.Ogeler.Count; i++)
            {
                string taban = TabanAd(c.Ic.Ogeler[c.Sablonlar[i - c.IlkOgeSayisi]]);
                // Base names longer than 56 characters are cut before the number is appended.
                if (taban.Length > 56) taban = taban.Substring(0, 56).TrimEnd();
                int sayi = 2;
                string ad = taban + " 2";
                while (kullanilan.Contains(ad)) { sayi++; ad = taban + " " + sayi.ToString(CultureInfo.InvariantCulture); }
                kullanilan.Add(ad);
                c.Ic.Ogeler[i].Ad = ad;
            }
        }

        static string TabanAd(TaramaOgesi og)
        {
            string ad = og.Ad != null ? og.Ad.Trim() : "";
            if (ad.Length > 0) return ad;
            return og.Tur == "kimlik" ? "Kimlik kartı" : (og.Tur == "kart" ? "Kart" : "Belge");
        }

        static PointF[] Noktalar(double[] k)
        {
            // Anything other than exactly eight values yields null rather than partial corners.
            if (k == null || k.Length != 8) return null;
            PointF[] r = new PointF[4];
            for (int i = 0; i < 4; i++)
                r[i] = new PointF((float)k[i * 2], (float)k[i * 2 + 1]);
            return r;
        }

    }
}
