/*
 * Lets the user mark document areas on photographs by dragging a box, working on a draft copy of
 * the scan content. The constructor decodes each photo into a copy whose long edge is at most 1200
 * pixels and keeps its RGBA pixels, then builds one row per planned page and opens on the photo of
 * the first incomplete row. A left-button drag on the canvas gives a box in source-pixel
 * coordinates. KutuOtur turns that box into four corners, and Ata records an undo step before
 * applying them to the active row. Adding or deleting a card changes the draft and rebuilds the
 * rows through SatirlariKur, which reuses row objects by source page. Undo works only on the
 * current photo, Bitti writes corner updates and new items only when every row is complete, and
 * Birak releases the bitmaps on close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace SeldeTor
{
    // Otomatik tespitte bulunamayan belge alanları bu ekranda fareyle çizilen kutuyla işaretlenir.
    // Fotoğraflar sırayla dolaşılır; eklenen kart sayfaları silinebilir, her adım geri alınabilir.
    // Değişiklikler yalnız "Bitti" ile kaydedilir.
    internal sealed class AlanSecPenceresi : Form
    {
        const int KopyaBoyu = 1200;            // ekran ve kenar arama kopyasının uzun kenarı
        /// <summary>
        /// Box that the thumbnail must fit after any rotation, in pixels, used by KucukYap.
        /// </summary>
        const int KucukG = 144, KucukY = 92;   // küçük görsel sınırları
        /// <summary>
        /// Margins around the photo on the canvas: left and right each, top, bottom; used by
        /// Gosterim.
        /// </summary>
        const int Payx = 16, Payust = 14, Paytan = 14;

        /// <summary>
        /// One loaded photo. Row corners are stored in source pixels (Boy) and are multiplied by
        /// Olcek to reach Gorsel and Rgba.
        /// </summary>
        sealed class Foto
        {
            public Size Boy;                   // kaynak piksel boyutu
            public float Olcek;                // kaynak → kopya
            public Bitmap Gorsel;              // ölçeklenmiş kopya
            public RgbaGoruntu Rgba;           // kopyanın pikselleri
        }
        /// <summary>
        /// One undo record of one of two kinds. A corner step has A set and Oge null, and holds the
        /// row's previous corner state. A card step has Oge set and records an added or deleted
        /// item, with its index, template number and, for a deletion, its rows.
        /// </summary>
        sealed class Adim
        {
            public AlanSecOgesi A;
            public PointF[] Koseler;
            public bool Tamam, Bulunamadi, Degisti;
            public TaramaOgesi Oge;            // eklenen ya da silinen kart
            public int OgeNo, Sablon;
            public int Foto;                   // adımın yapıldığı fotoğraf
            public bool Eklendi;               // true: kart eklendi, false: kart silindi
            public List<AlanSecOgesi> Satirlar; // silinen kartın satırları
        }

        /// <summary>
        /// Passed to TaramaDeposu.KoseleriYaz when Bitti saves.
        /// </summary>
        readonly string klasor;
        readonly AlanSecCalisma taslak;        // yalnız sonunda Bitti ile kaydedilir
        /// <summary>
        /// Rebuilt from the draft content in SatirlariKur whenever cards are added, deleted or
        /// restored.
        /// </summary>
        AlanSecPlani plan;
        /// <summary>
        /// Indexed like plan.Fotograflar; an entry stays null when ic.Dosyalar has no bytes for
        /// that index, so users check for null before touching it.
        /// </summary>
        readonly Foto[] fotolar;
        /// <summary>
        /// Rows in plan order across all photos, numbered from 1 by SatirlariKur.
        /// </summary>
        readonly List<AlanSecOgesi> alanlar = new List<AlanSecOgesi>();
        readonly List<AlanSecOgesi> cikanlar = new List<AlanSecOgesi>(); // silinen satırlar; küçük görselleri kapanışta bırakılır
        /// <summary>
        /// Undo stack with the newest step at the end; steps from other photos stay in place and
        /// are skipped.
        /// </summary>
        readonly List<Adim> gecmis = new List<Adim>();
        /// <summary>
        /// Index of the photo shown; starts at 0.
        /// </summary>
        int foto;
        AlanSecOgesi yenidenCiz;               // yeniden çizilmek üzere seçilen satır
        Bitmap ekran;
        int ekranFoto = -1;                    // ekran görseli önbelleğinin ait olduğu fotoğraf
        /// <summary>
        /// True only during a left-button drag; basla and simdi are in source pixels, clamped to
        /// the photo.
        /// </summary>
        bool surukle;
        PointF basla, simdi;

        readonly Label lBaslik, lDurum, lKisayol;
        AlanSecTuvali tuval;
        AlanSecListesi liste;
        SkButon bVazgec, bGeriAl, bSonraki, bBitti;
        Panel eylem, alt;
        /// <summary>
        /// Set in Guncelle and read by EylemYerlesim to decide which right-side buttons take space.
        /// </summary>
        bool sonrakiGorunur, bittiGorunur;

        public AlanSecPenceresi(string kayitKlasoru, TaramaIcerigi ic, string listeAdi)
        {
            // Checked before anything else, since the draft and plan are both built from ic.
            if (ic == null) throw new ArgumentNullException("ic");
            klasor = kayitKlasoru;
            taslak = AlanSecVeri.Calisma(ic);
            plan = AlanSecVeri.Planla(taslak.Ic);
            // Sized by the plan's photo count but filled from ic.Dosyalar by the same index, so
            // the two lists are taken to correspond.
            fotolar = new Foto[plan.Fotograflar.Count];
            // If decoding any photo throws, Birak disposes the copies already loaded before the
            // exception is rethrown.
            try
            {
                for (int i = 0; i < fotolar.Length; i++)
                    if (ic.Dosyalar != null && i < ic.Dosyalar.Count && ic.Dosyalar[i] != null) fotolar[i] = FotoYukle(ic.Dosyalar[i]);
            }
            catch (Exception) { Birak(); throw; }
            // Satırlar kurulur; odak ilk eksik satırın fotoğrafı
            SatirlariKur(null);
            // If every row is already complete, the window stays on photo 0.
            foreach (AlanSecOgesi a in alanlar)
                if (!a.Tamam) { foto = a.Foto; break; }

            Text = "Alan seç — " + (String.IsNullOrEmpty(listeAdi) ? "SeldeTor" : listeAdi);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true; MinimizeBox = false;
            ShowInTaskbar = false; ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(860, 560);
            Rectangle cw = Screen.PrimaryScreen.WorkingArea;
            // Each side is the working area minus 80, capped and floored: a 1366-pixel-wide area
            // gives min(1120, 1286) = 1120; a 1024 one gives 944, which is above the 800 floor.
            ClientSize = new Size(Math.Max(800, Math.Min(1120, cw.Width - 80)), Math.Max(520, Math.Min(720, cw.Height - 80)));
            BackColor = Tasarim.BG; ForeColor = Tasarim.TX; Font = Tasarim.Metin(9.75f, false);

            lBaslik = Etiket("", 10.5f, Tasarim.TX, true);
            lBaslik.AutoSize = false; lBaslik.Dock = DockStyle.Top; lBaslik.Height = 46;
            lBaslik.AutoEllipsis = true; lBaslik.TextAlign = ContentAlignment.MiddleLeft;
            lBaslik.Padding = new Padding(16, 6, 16, 0);

            alt = new Panel(); alt.Dock = DockStyle.Bottom; alt.Height = 30; alt.BackColor = Tasarim.MENU;
            lDurum = Etiket("", 9f, Tasarim.TX2, false);
            lDurum.AutoSize = false; lDurum.Dock = DockStyle.Fill;
            lDurum.TextAlign = ContentAlignment.MiddleLeft; lDurum.Padding = new Padding(16, 0, 0, 0); lDurum.AutoEllipsis = true;
            lKisayol = Etiket("Fareyle kutu çizin · Ctrl+Z geri al · Esc kapat", 9f, Tasarim.MU, false);
            lKisayol.AutoSize = false; lKisayol.Dock = DockStyle.Right; lKisayol.TextAlign = ContentAlignment.MiddleRight;
            // Wide enough for the hint text plus room for its 16-pixel right padding.
            lKisayol.Width = TextRenderer.MeasureText(lKisayol.Text, lKisayol.Font).Width + 32;
            lKisayol.Padding = new Padding(0, 0, 16, 0);
            alt.Controls.Add(lDurum); alt.Controls.Add(lKisayol);
            // Docking is laid out from the back of the z-order, so bringing the Fill label to the
            // front makes it take only the space the right-docked hint leaves.
            lDurum.BringToFront();

            eylem = new Panel(); eylem.Dock = DockStyle.Bottom; eylem.Height = 60; eylem.BackColor = Tasarim.BG;
            bGeriAl = Dugme("Geri al", DugmeBicimi.Ikincil);
            bSonraki = Dugme("Sonraki fotoğraf ›", DugmeBicimi.Birincil);
            // Bitti and Vazgeç keep a width of at least 110 even when their text is short.
            bBitti = Dugme("Bitti", DugmeBicimi.Birincil); bBitti.Width = Math.Max(bBitti.Width, 110);
            bVazgec = Dugme("Vazgeç", DugmeBicimi.Ikincil); bVazgec.Width = Math.Max(bVazgec.Width, 110);
            eylem.Controls.Add(bGeriAl); eylem.Controls.Add(bSonraki); eylem.Controls.Add(bBitti); eylem.Controls.Add(bVazgec);
            // Buttons are placed by hand, so they are re-laid whenever the panel resizes.
            eylem.Resize += delegate { EylemYerlesim(); };
            bGeriAl.Click += delegate { GeriAl(); };
            // FotoGit clamps the index, so this cannot move past the last photo.
            bSonraki.Click += delegate { FotoGit(foto + 1); };
            bBitti.Click += delegate { Bitir(); };
            // Setting DialogResult closes the modal window without saving.
            bVazgec.Click += delegate { DialogResult = DialogResult.Cancel; };

            liste = new AlanSecListesi(); liste.Dock = DockStyle.Right; liste.Width = 380;
            // Picking a row on another photo switches the canvas to that photo.
            liste.Secildi += delegate(AlanSecOgesi x) { if (x.Foto != foto) FotoGit(x.Foto); };
            liste.YenidenCiz += delegate(AlanSecOgesi x) { YenidenCizSec(x); };
            liste.Sil += delegate(AlanSecOgesi x) { KartiSil(x); };
            liste.KartEkle += delegate { YeniKart(); };

            tuval = new AlanSecTuvali();
            tuval.Dock = DockStyle.Fill;
            tuval.Paint += TuvalCiz;
            tuval.MouseDown += TuvalBas;
            tuval.MouseMove += TuvalOynat;
            tuval.MouseUp += TuvalBirak;
            tuval.MouseCaptureChanged += delegate
            {
                // Yakalama dışarıdan kesilirse sürükleme bırakılır
                if (surukle && !tuval.Capture) { surukle = false; tuval.Invalidate(); }
            };

            // Dock sırası: doldurma alanı önce, kenar çubukları sonra; SendToBack en dıştakini önce dizer
            Controls.Add(tuval); Controls.Add(liste); Controls.Add(lBaslik); Controls.Add(eylem); Controls.Add(alt);
            liste.SendToBack(); lBaslik.SendToBack(); eylem.SendToBack(); alt.SendToBack();
            tuval.BringToFront();
            // Fills the title, buttons, list and cursor for the starting photo.
            Guncelle();
        }

        /// <summary>
        /// Decodes the bytes and keeps a downscaled copy. A 4000×3000 photo gives Olcek 1200/4000 =
        /// 0.3 and a 1200×900 copy. An 800×600 photo keeps Olcek 1 and stays at its own size. Edge
        /// search and thumbnails read Rgba, which comes from this copy and not from the source.
        /// </summary>
        static Foto FotoYukle(byte[] veri)
        {
            Foto f = new Foto();
            // The stream and decoded source are disposed once the copy is drawn; only the separate
            // bitmap Gorsel is kept.
            using (MemoryStream ms = new MemoryStream(veri))
            using (Image src = Image.FromStream(ms, false, false))
            {
                f.Boy = new Size(src.Width, src.Height);
                int uzun = Math.Max(src.Width, src.Height);
                f.Olcek = uzun > KopyaBoyu ? KopyaBoyu / (float)uzun : 1f;
                int w = Math.Max(1, (int)Math.Round(src.Width * f.Olcek));
                int h = Math.Max(1, (int)Math.Round(src.Height * f.Olcek));
                f.Gorsel = Olcekle(src, w, h, PixelFormat.Format32bppArgb);
            }
            f.Rgba = Goruntu.BitmapOku(f.Gorsel);
            return f;
        }

        /// <summary>
        /// Draws the image into a new bitmap of the given size and format. SourceCopy writes pixels
        /// without blending. TileFlipXY mirrors pixels at the border so bicubic sampling near the
        /// edges does not pull in a dark fringe.
        /// </summary>
        static Bitmap Olcekle(Image kaynak, int w, int h, PixelFormat bicim)
        {
            Bitmap b = new Bitmap(w, h, bicim);
            using (Graphics g = Graphics.FromImage(b))
            using (ImageAttributes ia = new ImageAttributes())
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingMode = CompositingMode.SourceCopy;
                ia.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(kaynak, new Rectangle(0, 0, w, h), 0, 0, kaynak.Width, kaynak.Height, GraphicsUnit.Pixel, ia);
            }
            return b;
        }

        /// <summary>
        /// Finds the source page a plan entry points to; returns null when either the item index or
        /// the page index is out of range.
        /// </summary>
        static TaramaSayfasi Sayfa(TaramaIcerigi ic, AlanSecSayfasi s)
        {
            if (ic.Ogeler == null || s.OgeNo < 0 || s.OgeNo >= ic.Ogeler.Count) return null;
            List<TaramaSayfasi> list = ic.Ogeler[s.OgeNo].Sayfalar;
            return list != null && s.SayfaNo >= 0 && s.SayfaNo < list.Count ? list[s.SayfaNo] : null;
        }

        /// <summary>
        /// "on" and "arka" get fixed names. Any other role is numbered by counting earlier pages of
        /// the same role in the item: SayfaNo 2 with pages 0 and 1 both sharing its role gives
        /// "sayfa 3".
        /// </summary>
        static string YuzAdi(TaramaIcerigi ic, AlanSecSayfasi s)
        {
            if (s.Rol == "on") return "ön yüz";
            if (s.Rol == "arka") return "arka yüz";
            int no = 1;
            if (ic.Ogeler != null && s.OgeNo >= 0 && s.OgeNo < ic.Ogeler.Count && ic.Ogeler[s.OgeNo].Sayfalar != null)
            {
                List<TaramaSayfasi> list = ic.Ogeler[s.OgeNo].Sayfalar;
                for (int i = 0; i < s.SayfaNo && i < list.Count; i++) if (list[i].Rol == s.Rol) no++;
            }
            return "sayfa " + no.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Corners of the whole photo in source pixels, clockwise from top-left; used for rows that
        /// are complete but have no corners.
        /// </summary>
        static PointF[] Tam(Foto f)
        {
            return new PointF[] { new PointF(0, 0), new PointF(f.Boy.Width, 0), new PointF(f.Boy.Width, f.Boy.Height), new PointF(0, f.Boy.Height) };
        }

        static double Uzaklik(PointF a, PointF b) { double dx = a.X - b.X, dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }
        static float Sinirla(float v, float en) { return Math.Max(0f, Math.Min(en, v)); }

        // Satırın küçük görseli: köşelerden düzeltilip gerekirse döndürülür
        void KucukYap(AlanSecOgesi a)
        {
            if (a.Kucuk != null) { a.Kucuk.Dispose(); a.Kucuk = null; }
            Foto f = a.Foto >= 0 && a.Foto < fotolar.Length ? fotolar[a.Foto] : null;
            if (!a.Tamam || f == null) return;
            PointF[] k = a.Koseler ?? Tam(f);
            // Kimlik ve kart köşeleri yatay sıraya getirilir
            if (a.Koseler != null && (a.S.Tur == "kimlik" || a.S.Tur == "kart")) k = AlanSecVeri.Yatayla(k);
            // Side lengths are averaged from opposite edges: top (0→1) with bottom (3→2) for the
            // long side, left (0→3) with right (1→2) for the short side.
            double uzun = (Uzaklik(k[0], k[1]) + Uzaklik(k[3], k[2])) / 2;
            double kisa = (Uzaklik(k[0], k[3]) + Uzaklik(k[1], k[2])) / 2;
            // An identity card with corners uses the fixed KirpmaVeri.KimlikG × KimlikY size in
            // place of the measured sides.
            if (a.S.Tur == "kimlik" && a.Koseler != null) { uzun = KirpmaVeri.KimlikG; kisa = KirpmaVeri.KimlikY; }
            if (uzun < 1 || kisa < 1) return;
            bool dikey = a.Dondur == 90 || a.Dondur == 270;
            // The scale makes the rotated result fit 144×92. For sides 600×400 with no rotation:
            // min(0.24, 0.23) = 0.23, giving 138×92. At 90°: min(144/400, 92/600) ≈ 0.153, giving
            // 92×61 before rotation and 61×92 after.
            double olcek = Math.Min(KucukG / (dikey ? kisa : uzun), KucukY / (dikey ? uzun : kisa));
            int w = Math.Max(1, (int)Math.Round(uzun * olcek)), h = Math.Max(1, (int)Math.Round(kisa * olcek));
            double[] d = new double[8];
            // Corners go from source to copy pixels because Rgba holds the copy.
            for (int i = 0; i < 4; i++) { d[i * 2] = k[i].X * f.Olcek; d[i * 2 + 1] = k[i].Y * f.Olcek; }
            try
            {
                RgbaGoruntu g = Goruntu.Duzelt(f.Rgba, d, w, h, true);
                if (a.Dondur != 0) g = Goruntu.Dondur(g, a.Dondur);
                a.Kucuk = Goruntu.BitmapYap(g);
            }
            catch (Exception) { a.Kucuk = null; }
        }

        // Kimlik/kartta köşeler çizilen kutudan hesaplanır; diğerlerinde kutunun içinde kenar aranır,
        // bulunamazsa kutunun kendisi kullanılır
        static PointF[] KutuOtur(Foto f, RectangleF kutu, bool kart, out bool bulundu)
        {
            bulundu = false;
            if (kart) { bulundu = true; return AlanSecVeri.CizilenKutuKoseleri(kutu, f.Boy.Width, f.Boy.Height); }
            RectangleF r = new RectangleF(kutu.X * f.Olcek, kutu.Y * f.Olcek, kutu.Width * f.Olcek, kutu.Height * f.Olcek);
            PointF[] d = null;
            try
            {
                KutuSonucu s = Kenar.KutuIcinde(f.Rgba, r);
                if (s != null && s.Bulundu && s.Koseler != null && s.Koseler.Length == 4) d = s.Koseler;
            }
            catch (Exception) { d = null; }
            if (d != null && d.Length == 4)
            {
                bulundu = true;
                return Ozgune(f, d);
            }
            return new PointF[] { new PointF(kutu.Left, kutu.Top), new PointF(kutu.Right, kutu.Top), new PointF(kutu.Right, kutu.Bottom), new PointF(kutu.Left, kutu.Bottom) };
        }

        /// <summary>
        /// Maps copy pixels back to source pixels and clamps them to the photo: with Olcek 0.3,
        /// copy x = 300 becomes 1000.
        /// </summary>
        static PointF[] Ozgune(Foto f, PointF[] kopyada)
        {
            PointF[] o = new PointF[4];
            for (int i = 0; i < 4; i++) o[i] = new PointF(Sinirla(kopyada[i].X / f.Olcek, f.Boy.Width), Sinirla(kopyada[i].Y / f.Olcek, f.Boy.Height));
            return o;
        }

        /// <summary>
        /// The row's previous corners and flags are pushed before being overwritten, so GeriAl can
        /// restore exactly that state. The row is then marked complete and changed, and its
        /// thumbnail rebuilt.
        /// </summary>
        void Ata(AlanSecOgesi a, PointF[] k, bool bulunamadi)
        {
            Adim ad = new Adim();
            ad.A = a; ad.Koseler = a.Koseler; ad.Tamam = a.Tamam; ad.Bulunamadi = a.Bulunamadi; ad.Degisti = a.Degisti;
            gecmis.Add(ad);
            a.Koseler = k; a.Tamam = true; a.Bulunamadi = bulunamadi; a.Degisti = true;
            KucukYap(a);
        }

        // Satırları plandan yeniden kurar; var olan sayfaların satır nesneleri korunur,
        // geriGelen satırlar da aynı nesneleriyle geri döner
        void SatirlariKur(List<AlanSecOgesi> geriGelen)
        {
            plan = AlanSecVeri.Planla(taslak.Ic);
            Dictionary<TaramaSayfasi, AlanSecOgesi> mevcut = new Dictionary<TaramaSayfasi, AlanSecOgesi>();
            foreach (AlanSecOgesi a in alanlar) if (a.Kaynak != null) mevcut[a.Kaynak] = a;
            // Entries from geriGelen replace those in the map, so a restored card gets back the
            // same row objects its undo steps refer to.
            if (geriGelen != null) foreach (AlanSecOgesi g in geriGelen) if (g.Kaynak != null) mevcut[g.Kaynak] = g;
            List<AlanSecOgesi> yeni = new List<AlanSecOgesi>();
            int no = 0;
            for (int f = 0; f < plan.Fotograflar.Count; f++)
                foreach (AlanSecSayfasi s in plan.Fotograflar[f].Sayfalar)
                {
                    TaramaSayfasi kaynak = Sayfa(taslak.Ic, s);
                    // A plan entry with no source page is never matched and always gets a new row.
                    AlanSecOgesi a = null; bool eski = kaynak != null && mevcut.TryGetValue(kaynak, out a);
                    if (!eski)
                    {
                        a = new AlanSecOgesi();
                        a.Kaynak = kaynak;
                        a.Dondur = kaynak != null ? kaynak.Dondur : 0;
                        a.Koseler = s.Koseler;
                        a.Tamam = s.Koseler != null || s.Isaretli;
                        a.Degisti = s.Koseler != null && !s.Isaretli;
                    }
                    // Items at or beyond the starting item count were added in this window; only
                    // such rows can be deleted by KartiSil.
                    a.S = s; a.Foto = f; a.No = ++no; a.Eklenen = s.OgeNo >= taslak.IlkOgeSayisi;
                    a.Ad = (String.IsNullOrEmpty(s.OgeAd) ? TaramalarPenceresi.TurAdi(s.Tur) : s.OgeAd) + " · " + YuzAdi(taslak.Ic, s);
                    yeni.Add(a);
                    if (!eski) KucukYap(a);
                }
            alanlar.Clear();
            alanlar.AddRange(yeni);
        }

        List<AlanSecOgesi> OgeSatirlari(int ogeNo)
        {
            List<AlanSecOgesi> l = new List<AlanSecOgesi>();
            for (int i = 0; i < alanlar.Count; i++) if (alanlar[i].S.OgeNo == ogeNo) l.Add(alanlar[i]);
            return l;
        }

        /// <summary>
        /// True when the current photo is valid, the item count is below AlanSecVeri.EnCokOge, and
        /// a template exists for the photo's file (Sablon ≥ 0).
        /// </summary>
        bool KartEklenebilir()
        {
            return foto >= 0 && foto < plan.Fotograflar.Count && taslak.Ic.Ogeler.Count < AlanSecVeri.EnCokOge &&
                   AlanSecVeri.Sablon(taslak, plan.Fotograflar[foto].Dosya) >= 0;
        }

        AlanSecPenceresi.Foto Gecerli() { return foto >= 0 && foto < fotolar.Length ? fotolar[foto] : null; }

        // Bu fotoğrafta yeniden çizilmek üzere seçilen satır öncelikli; yoksa ilk eksik satır
        AlanSecOgesi Aktif()
        {
            if (yenidenCiz != null && yenidenCiz.Foto == foto) return yenidenCiz;
            foreach (AlanSecOgesi a in alanlar) if (a.Foto == foto && !a.Tamam) return a;
            return null;
        }

        bool FotoBitti(int i)
        {
            foreach (AlanSecOgesi a in alanlar) if (a.Foto == i && !a.Tamam) return false;
            return true;
        }

        bool HepsiBitti()
        {
            foreach (AlanSecOgesi a in alanlar) if (!a.Tamam) return false;
            return true;
        }

        /// <summary>
        /// Drives the undo button, which is enabled only if some step belongs to the current photo.
        /// </summary>
        bool GeriAlinabilir()
        {
            foreach (Adim d in gecmis) if (AdimBurada(d)) return true;
            return false;
        }

        // Adım yalnız yapıldığı fotoğrafta geri alınabilir
        bool AdimBurada(Adim d)
        {
            // A card-add step counts only while its item is still in the draft; a corner step only
            // while its row is still listed.
            if (d.Oge != null) return d.Foto == foto && (!d.Eklendi || taslak.Ic.Ogeler.Contains(d.Oge));
            return d.A.Foto == foto && alanlar.Contains(d.A);
        }

        /// <summary>
        /// Clamps the index to the photo range, so Count on the last photo stays on the last one.
        /// It also cancels any drag, clears the status text, and drops a redraw selection that
        /// belongs to another photo.
        /// </summary>
        void FotoGit(int i)
        {
            if (plan.Fotograflar.Count == 0) return;
            foto = Math.Max(0, Math.Min(plan.Fotograflar.Count - 1, i));
            if (yenidenCiz != null && yenidenCiz.Foto != foto) yenidenCiz = null;
            surukle = false;
            Durum("", Tasarim.TX2);
            Guncelle();
        }

        void YenidenCizSec(AlanSecOgesi a)
        {
            // FotoGit would clear a selection from another photo, so the selection is set after
            // switching.
            if (a.Foto != foto) FotoGit(a.Foto);       // başka fotoğraftaysa oraya gidilir
            // Aktif now returns this row even though it is already complete, so the next box
            // replaces its corners.
            yenidenCiz = a;
            Guncelle();
        }

        /// <summary>
        /// Walks the history from the newest step back, undoes only the first step that applies to
        /// the current photo, and removes it. Steps for other photos stay where they are.
        /// </summary>
        void GeriAl()
        {
            if (surukle) { surukle = false; tuval.Invalidate(); }
            for (int i = gecmis.Count - 1; i >= 0; i--)
            {
                if (!AdimBurada(gecmis[i])) continue;
                Adim d = gecmis[i];
                gecmis.RemoveAt(i);
                if (d.Oge != null) OgeAdiminiGeriAl(d);
                else
                {
                    d.A.Koseler = d.Koseler; d.A.Tamam = d.Tamam; d.A.Bulunamadi = d.Bulunamadi; d.A.Degisti = d.Degisti;
                    KucukYap(d.A);
                }
                Durum("", Tasarim.TX2);
                Guncelle();
                return;
            }
        }

        /// <summary>
        /// KartEkle returns the new item's index, or a negative value when nothing was added. The
        /// step keeps the item itself, because indexes can shift after later deletions.
        /// </summary>
        void YeniKart()
        {
            if (!KartEklenebilir()) return;
            int no = AlanSecVeri.KartEkle(taslak, plan.Fotograflar[foto].Dosya);
            if (no < 0) return;
            Adim d = new Adim(); d.Oge = taslak.Ic.Ogeler[no]; d.OgeNo = no; d.Eklendi = true; d.Foto = foto;
            gecmis.Add(d);
            yenidenCiz = null;
            SatirlariKur(null);
            Durum("", Tasarim.TX2);
            Guncelle();
        }

        // Yalnız bu ekranda eklenen kartlar silinebilir
        void KartiSil(AlanSecOgesi a)
        {
            if (a == null || !a.Eklenen || !alanlar.Contains(a)) return;
            int no = a.S.OgeNo;
            // The template number and rows are read before KartSil removes the item, since undo
            // needs both to restore it; nothing is recorded if either step fails.
            int sablon = AlanSecVeri.SablonNo(taslak, no);
            TaramaOgesi oge = taslak.Ic.Ogeler[no];
            List<AlanSecOgesi> satirlar = OgeSatirlari(no);
            if (sablon < 0 || !AlanSecVeri.KartSil(taslak, no)) return;
            Adim d = new Adim(); d.Oge = oge; d.OgeNo = no; d.Sablon = sablon; d.Foto = foto; d.Satirlar = satirlar;
            gecmis.Add(d);
            Cikar(satirlar);
            SatirlariKur(null);
            Durum("", Tasarim.TX2);
            Guncelle();
        }

        void OgeAdiminiGeriAl(Adim d)
        {
            if (d.Eklendi)
            {
                // The item is found by reference because its index may have changed since it was
                // added.
                int no = taslak.Ic.Ogeler.IndexOf(d.Oge);
                if (no < 0) return;
                List<AlanSecOgesi> satirlar = OgeSatirlari(no);
                if (!AlanSecVeri.KartSil(taslak, no)) return;
                Cikar(satirlar);
                SatirlariKur(null);
                return;
            }
            // Puts the item back at its old index with its template, then rebuilds the rows
            // reusing the saved row objects.
            AlanSecVeri.KartGeriKoy(taslak, d.OgeNo, d.Oge, d.Sablon);
            SatirlariKur(d.Satirlar);
        }

        void Cikar(List<AlanSecOgesi> satirlar)
        {
            // Removed rows are kept so their thumbnails can be disposed on close; an undo may
            // bring them back into alanlar.
            cikanlar.AddRange(satirlar);
            // Silinen satır yeniden çizim için seçiliyse seçim bırakılır
            if (yenidenCiz != null && satirlar.Contains(yenidenCiz)) yenidenCiz = null;
        }

        // Tüm alanlar tamamsa değişen köşeler ve eklenen kartlar kaydedilir; değişiklik yoksa pencere Vazgeç ile kapanır
        void Bitir()
        {
            // Each corner update sent to storage has Isaretli set. If writing fails, the window
            // stays open and shows a short reason in red; DialogResult OK closes it after a
            // successful write.
            if (!HepsiBitti()) return;
            List<KoseGuncellemesi> g = new List<KoseGuncellemesi>();
            foreach (AlanSecOgesi a in alanlar)
                if (a.Degisti && a.Koseler != null)
                    g.Add(new KoseGuncellemesi { OgeNo = a.S.OgeNo, SayfaNo = a.S.SayfaNo, Koseler = AlanSecVeri.Dizi(a.Koseler), Isaretli = true });
            List<TaramaOgesi> yeni = AlanSecVeri.YeniOgeler(taslak);
            if (g.Count == 0 && yeni.Count == 0) { DialogResult = DialogResult.Cancel; return; }
            try { Cursor = Cursors.WaitCursor; TaramaDeposu.KoseleriYaz(klasor, g, yeni); }
            catch (Exception ex) { Cursor = Cursors.Default; Durum("Kaydedilemedi: " + KisaNeden(ex), Tasarim.ER); return; }
            Cursor = Cursors.Default;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Bitti is always shown on the last photo and elsewhere only once every row is complete,
        /// but it is enabled only then. Sonraki is enabled only when the current photo has no
        /// incomplete row. It switches to the secondary style once all rows are complete, leaving
        /// Bitti as the primary button.
        /// </summary>
        void Guncelle()
        {
            int n = plan.Fotograflar.Count;
            bool son = foto >= n - 1;
            bool hepsi = HepsiBitti();
            lBaslik.Text = n > 0 ? plan.Fotograflar[foto].Baslik : "";
            bGeriAl.Enabled = GeriAlinabilir();
            sonrakiGorunur = !son; bittiGorunur = son ? true : hepsi;
            bSonraki.Visible = sonrakiGorunur;
            bSonraki.Enabled = !son && FotoBitti(foto);
            bSonraki.Bicim = hepsi ? DugmeBicimi.Ikincil : DugmeBicimi.Birincil; bSonraki.Invalidate();
            bBitti.Visible = bittiGorunur;
            bBitti.Enabled = hepsi;
            EylemYerlesim();
            AlanSecOgesi aktif = Aktif();
            liste.Doldur(alanlar, foto, aktif, KartEklenebilir());
            tuval.Cursor = aktif != null ? Cursors.Cross : Cursors.Default;
            tuval.Invalidate();
        }

        void EylemYerlesim()
        {
            if (eylem == null || bGeriAl == null || bSonraki == null || bBitti == null || bVazgec == null) return;
            Size boy = eylem.ClientSize;
            // Buttons are 34 tall, so in the 60-pixel panel y = (60 − 34) / 2 = 13.
            int y = (boy.Height - 34) / 2;
            // Right-side buttons are placed from the right edge leftward with a 16-pixel margin
            // and 8-pixel gaps: Bitti, then Sonraki, then Vazgeç; Geri al sits on the left.
            int x = eylem.ClientSize.Width - 16;
            bGeriAl.Location = new Point(16, y);
            if (bittiGorunur) { x -= bBitti.Width; bBitti.Location = new Point(x, y); x -= 8; }
            if (sonrakiGorunur) { x -= bSonraki.Width; bSonraki.Location = new Point(x, y); x -= 8; }
            x -= bVazgec.Width; bVazgec.Location = new Point(x, y);
        }

        void Durum(string metin, Color renk) { lDurum.Text = metin; lDurum.ForeColor = renk; }

        /// <summary>
        /// Fits the photo in the canvas minus the margins, keeping its aspect, and centres it. On a
        /// 700×500 canvas the space is 668×472; a 4000×3000 photo gets s = min(0.167, 0.1573) =
        /// 0.1573, so 629×472 at (35, 14).
        /// </summary>
        Rectangle Gosterim(Foto f)
        {
            int kw = Math.Max(10, tuval.ClientSize.Width - Payx * 2), kh = Math.Max(10, tuval.ClientSize.Height - Payust - Paytan);
            float s = Math.Min(kw / (float)f.Boy.Width, kh / (float)f.Boy.Height);
            int w = Math.Max(1, (int)(f.Boy.Width * s)), h = Math.Max(1, (int)(f.Boy.Height * s));
            return new Rectangle(Payx + (kw - w) / 2, Payust + (kh - h) / 2, w, h);
        }

        // Önbelleklenir: kutu çizilirken her MouseMove'da yeni Bitmap oluşturulmasın
        Bitmap EkranGorseli(Foto f, Rectangle r)
        {
            if (ekran != null && ekranFoto == foto && ekran.Width == r.Width && ekran.Height == r.Height) return ekran;
            if (ekran != null) ekran.Dispose();
            ekran = Olcekle(f.Gorsel, r.Width, r.Height, PixelFormat.Format32bppPArgb);
            ekranFoto = foto;
            return ekran;
        }

        void TuvalCiz(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tasarim.BG);
            Foto f = Gecerli();
            if (f == null) return;
            Rectangle alan = Gosterim(f);
            g.DrawImageUnscaled(EkranGorseli(f, alan), alan.X, alan.Y);
            using (Pen p = new Pen(Tasarim.AYRAC)) g.DrawRectangle(p, alan.X - 1, alan.Y - 1, alan.Width + 1, alan.Height + 1);
            // Source-to-screen scale; height uses the same factor because Gosterim keeps the
            // aspect.
            float s = alan.Width / (float)f.Boy.Width;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            AlanSecOgesi aktif = Aktif();
            foreach (AlanSecOgesi a in alanlar)
            {
                // Incomplete rows have no corners to draw yet.
                if (a.Foto != foto || !a.Tamam) continue;
                PointF[] kaynak = a.Koseler ?? Tam(f);
                PointF[] k = new PointF[4];
                for (int i = 0; i < 4; i++) k[i] = new PointF(alan.X + kaynak[i].X * s, alan.Y + kaynak[i].Y * s);
                // The row currently being redrawn is drawn faint and dashed; rows whose edges were
                // not found are drawn in the warning colour and dashed.
                bool aktifMi = object.ReferenceEquals(a, aktif);
                Color renk = a.Bulunamadi ? Tasarim.WA : Tasarim.AC;
                using (SolidBrush b = new SolidBrush(Tasarim.A(renk, aktifMi ? 0.05f : 0.14f))) g.FillPolygon(b, k);
                using (Pen p = new Pen(Tasarim.A(renk, aktifMi ? 0.5f : 1f), 2)) { p.LineJoin = LineJoin.Round; if (aktifMi || a.Bulunamadi) p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash; g.DrawPolygon(p, k); }
                Pul(g, k, a.No, aktifMi ? Tasarim.Kar(renk, Tasarim.BG, 0.5f) : renk);
            }
            // The live drag box is drawn last so it stays above the marked areas.
            if (surukle)
            {
                RectangleF kutu = Kutu(basla, simdi);
                RectangleF r = new RectangleF(alan.X + kutu.X * s, alan.Y + kutu.Y * s, kutu.Width * s, kutu.Height * s);
                using (SolidBrush b = new SolidBrush(Tasarim.A(Tasarim.PR, 0.18f))) g.FillRectangle(b, r);
                using (Pen p = new Pen(Tasarim.TX, 1.5f)) { p.DashStyle = DashStyle.Dash; g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height); }
            }
        }

        // Numara rozeti sol üst köşede; çap 24
        static void Pul(Graphics g, PointF[] p, int no, Color c)
        {
            // Picks the corner with the smallest X + Y as the top-left; the badge is centred on it
            // with radius 12.
            PointF en = p[0];
            foreach (PointF q in p) if (q.X + q.Y < en.X + en.Y) en = q;
            RectangleF r = new RectangleF(en.X - 12, en.Y - 12, 24, 24);
            using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, r);
            using (Pen p2 = new Pen(Tasarim.BG, 2)) g.DrawEllipse(p2, r);
            TextRenderer.DrawText(g, no.ToString(CultureInfo.InvariantCulture), Tasarim.Metin(9f, true),
                Rectangle.Round(r), Tasarim.BG, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Normalises two points into a rectangle whatever the drag direction.
        /// </summary>
        static RectangleF Kutu(PointF a, PointF b) { return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)); }
        /// <summary>
        /// Screen to source pixels, clamped to the photo: with alan.X 35 and s 0.1573, mouse x 192
        /// gives 157 / 0.1573 ≈ 998.
        /// </summary>
        static PointF Ozgun(Foto f, Rectangle r, Point p) { float s = r.Width / (float)f.Boy.Width; return new PointF(Sinirla((p.X - r.X) / s, f.Boy.Width), Sinirla((p.Y - r.Y) / s, f.Boy.Height)); }

        void TuvalBas(object sender, MouseEventArgs e)
        {
            Foto f = Gecerli();
            // Drawing starts only when a row is waiting for a box.
            if (e.Button != MouseButtons.Left || f == null || Aktif() == null) return;
            Rectangle alan = Gosterim(f);
            // Presses up to 12 pixels outside the photo still count; the start point is clamped to
            // the edge.
            Rectangle yakin = alan; yakin.Inflate(12, 12);
            if (!yakin.Contains(e.Location)) return;
            // Capturing the mouse keeps move and release events coming when the pointer leaves the
            // canvas.
            surukle = true; basla = simdi = Ozgun(f, alan, e.Location); tuval.Capture = true; tuval.Invalidate();
        }

        void TuvalOynat(object sender, MouseEventArgs e)
        {
            Foto f = Gecerli();
            if (f == null) return;
            Rectangle alan = Gosterim(f);
            // Without a drag, only the cursor is updated, showing a cross over the photo area
            // while a row waits.
            if (!surukle)
            {
                Rectangle yakin = alan; yakin.Inflate(12, 12);
                Cursor imlec = Aktif() != null && yakin.Contains(e.Location) ? Cursors.Cross : Cursors.Default;
                if (tuval.Cursor != imlec) tuval.Cursor = imlec;
                return;
            }
            simdi = Ozgun(f, alan, e.Location); tuval.Invalidate();
        }

        void TuvalBirak(object sender, MouseEventArgs e)
        {
            if (!surukle || e.Button != MouseButtons.Left) return;
            surukle = false;
            Foto f = Gecerli();
            AlanSecOgesi a = Aktif();
            if (f == null || a == null) { tuval.Invalidate(); return; }
            Rectangle alan = Gosterim(f);
            simdi = Ozgun(f, alan, e.Location);
            RectangleF kutu = Kutu(basla, simdi);
            // The 8-pixel limit is on screen: at s 0.1573 the box must be about 51 source pixels
            // on each side.
            float s = alan.Width / (float)f.Boy.Width;
            // Ekranda 8 pikselden küçük kutu yok sayılır
            if (kutu.Width * s < 8 || kutu.Height * s < 8) { tuval.Invalidate(); return; }
            bool bulundu;
            PointF[] k = KutuOtur(f, kutu, a.S.Tur == "kimlik" || a.S.Tur == "kart", out bulundu);
            Ata(a, k, !bulundu);
            // Once the selected row is redrawn the selection ends, and Aktif falls back to the
            // first incomplete row.
            if (object.ReferenceEquals(yenidenCiz, a)) yenidenCiz = null;
            Durum("", Tasarim.TX2);
            Guncelle();
        }

        static SkButon Dugme(string metin, DugmeBicimi bicim)
        {
            SkButon b = new SkButon();
            b.Text = metin; b.Bicim = bicim; b.Height = 34; b.TabStop = false; b.Sigdir();
            return b;
        }

        static Label Etiket(string metin, float boy, Color renk, bool kalin)
        {
            // UseMnemonic is off so an '&' in the text shows as written.
            return new Label { AutoSize = true, Text = metin, ForeColor = renk, BackColor = Color.Transparent, Font = Tasarim.Metin(boy, kalin), UseMnemonic = false };
        }

        /// <summary>
        /// Keeps the first line of the message without trailing periods, cut to 89 characters plus
        /// an ellipsis when longer than 90; an empty message becomes "bilinmeyen hata".
        /// </summary>
        static string KisaNeden(Exception e)
        {
            string m = (e.Message ?? "").Trim();
            int kesme = m.IndexOfAny(new char[] { '\r', '\n' });
            if (kesme > 0) m = m.Substring(0, kesme);
            m = m.TrimEnd('.');
            return m.Length > 90 ? m.Substring(0, 89) + "…" : (m.Length > 0 ? m : "bilinmeyen hata");
        }

        // Ekran önbelleği, fotoğraf kopyaları ve tüm satırların küçük görselleri bırakılır
        void Birak()
        {
            if (ekran != null) { ekran.Dispose(); ekran = null; }
            if (fotolar != null) foreach (Foto f in fotolar) if (f != null && f.Gorsel != null) { f.Gorsel.Dispose(); f.Gorsel = null; }
            foreach (AlanSecOgesi a in alanlar) if (a.Kucuk != null) { a.Kucuk.Dispose(); a.Kucuk = null; }
            foreach (AlanSecOgesi a in cikanlar) if (a.Kucuk != null) { a.Kucuk.Dispose(); a.Kucuk = null; }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Esc önce sürüklemeyi iptal eder, yoksa pencereyi Vazgeç ile kapatır
            if (keyData == Keys.Escape)
            {
                if (surukle) { surukle = false; tuval.Capture = false; tuval.Invalidate(); return true; }
                DialogResult = DialogResult.Cancel;
                return true;
            }
            // Handled at form level so Ctrl+Z undoes regardless of which control has focus.
            if (keyData == (Keys.Z | Keys.Control)) { GeriAl(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Applied after the base handler, once the window handle exists.
            Tasarim.KoyuBaslik(this);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Bitmaps are released after the base handler, so FormClosed subscribers run first.
            Birak();
        }
    }
}
