/*
 * Handles the window's theme switching, a help box pinned inside the viewer, and in-place cropping
 * of the scanned photo behind the selected layout box. YerindeKirp finds the page, decodes a
 * reduced copy of its photo and builds an affine transform y.T from photo pixels into the box's mm
 * frame, with y.Ti as its inverse. The editable shape lives in the box frame, either as a rotated
 * rectangle (C, W, H, A) or as four free corners in F. Mouse work converts it to the screen
 * through YkEkran. YkKapat maps the corners back through Ti, writes them with
 * TaramaDeposu.KoseleriYaz and refreshes the preview. The field yk is non-null exactly while a
 * session is open, and YkBirak releases its strip and bitmap.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace SeldeTor
{
    // Taranan kopya panosu.
    internal sealed partial class TaramalarPenceresi : Form
    {
        // ---- Temalar: Açık / Koyu / Sistem ----

        // Tema menüsünü düğmenin altına açar; açıksa kapatır.
        private void TemaMenusuAc()
        {
            // If the menu or the button has not been built yet, there is nothing to anchor to, so
            // the call does nothing.
            if (temaMenusu == null || bTema == null) return;
            if (temaMenusu.Visible)
            {
                temaMenusu.Close();
                return;
            }
            // The menu's preferred size is measured first so that its right edge lines up with the
            // button's right edge, 4 px below it. For example, a 120 px button and a 200 px menu
            // give x = -80, so the menu extends to the left.
            Size boy = temaMenusu.GetPreferredSize(Size.Empty);
            Tasarim.MenuGoster(temaMenusu, bTema,
                new Point(bTema.Width - boy.Width, bTema.Height + 4));
        }

        // Seçilen temayı uygular, kaydeder ve düğmenin üstünde gösterir.
        private void TemaSecimi(string kip)
        {
            ayarlar.Tema = kip;
            // A failed save is ignored, so the theme still applies for this session even though it
            // was not stored.
            try { ayarlar.Kaydet(); } catch (Exception) { }
            Tasarim.TemaSec(kip);
            // Any mode other than "acik" or "koyu" is shown with the system text.
            string ad = kip == "acik" ? TemaAcikMetni
                      : kip == "koyu" ? TemaKoyuMetni : TemaSistemMetni;
            // For "sistem" the status also reports the brightness it resolved to right now, read
            // from Tasarim.Acik after TemaSec has run.
            Durum("Tema: " + ad + (kip == "sistem"
                ? " · şimdi " + (Tasarim.Acik ? "açık" : "koyu") : ""), Tasarim.TX2);
            if (bTema != null)
            {
                bTema.Invalidate();
                if (ipucu != null) ipucu.SetToolTip(bTema, TemaIpucu());
            }
        }

        // Önizleme hazır olduğunda temayı açık/koyu arasında çevirir ve tema menüsünü açar.
        public void OnizlemeTema()
        {
            // OnizlemeSonra receives a readiness test and an action. The test is true only when
            // isVar is false and a print exists.
            OnizlemeSonra(
                delegate
                {
                    return !isVar && baski != null;
                },
                delegate
                {
                    // The timer is one-shot because its first tick stops and disposes it. Its only
                    // job is to delay the switch by DuzenYazmaAraligiMs.
                    System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                    t.Interval = DuzenYazmaAraligiMs;
                    t.Tick += delegate
                    {
                        t.Stop();
                        t.Dispose();
                        // If the window closed while the timer waited, nothing more runs.
                        if (kapandi) return;
                        // The flip is based on the resolved brightness, so a "sistem" setting
                        // becomes the explicit opposite of what is currently shown.
                        TemaSecimi(Tasarim.Acik ? "koyu" : "acik");
                        // BeginInvoke queues the menu opening until after this tick handler has
                        // returned.
                        BeginInvoke((MethodInvoker)TemaMenusuAc);
                    };
                    t.Start();
                });
        }

        /// <summary>
        /// Uses the same name mapping as TemaSecimi, but reads the saved setting instead of a
        /// passed mode.
        /// </summary>
        private string TemaIpucu()
        {
            string ad = ayarlar.Tema == "acik" ? TemaAcikMetni
                      : ayarlar.Tema == "koyu" ? TemaKoyuMetni : TemaSistemMetni;
            return "Tema: " + ad;
        }

        // Tema değişince ekran yeniden kurulmaz; yalnız boyadığımız yüzeyler ve
        // düğmeler bugünkü renklerle yenilenir.
        private void TemaDegistiTaramalar()
        {
            // Theme events can still arrive after the window closes, so a closed or disposed form
            // is skipped.
            if (kapandi || IsDisposed) return;
            ust.BackColor = Tasarim.SERIT;
            if (renkKabi != null) renkKabi.BackColor = Tasarim.HALKA;
            if (koyuKabi != null) koyuKabi.BackColor = Tasarim.HALKA;
            if (sekmeSeridi != null) sekmeSeridi.Invalidate();
            // The filter and distribution buttons are rebuilt by their own builders so they pick
            // up the new colours.
            FiltreDugmeleri();
            DagitDugmeleri();
            if (bTema != null)
            {
                bTema.Invalidate();
                if (ipucu != null) ipucu.SetToolTip(bTema, TemaIpucu());
            }
            MdTemaYolla();
            SeritYerlesim();
        }

        // ---- Tarama yardımı ----
        private void YardimKur()
        {
            // The box is a child of the viewer. It is repositioned whenever its own size changes
            // and whenever the viewer lays out, resizes or changes visibility, so it stays pinned
            // to the corner.
            yardimKutusu = new YardimKutusu();
            yardimKutusu.BoyDegisti += (s, e) => YardimYerlestir();
            goruntuleyici.Controls.Add(yardimKutusu);
            goruntuleyici.Layout += (s, e) => YardimYerlestir();
            goruntuleyici.SizeChanged += (s, e) => YardimYerlestir();
            goruntuleyici.VisibleChanged += (s, e) => YardimYerlestir();
            YardimYenile();
        }

        // Görüntülenen kipe göre yardım yazısını seçer ve kutuyu yerleştirir.
        private void YardimYenile()
        {
            // YardimYenile can be called during teardown, so a missing or disposed box is skipped.
            if (yardimKutusu == null || yardimKutusu.IsDisposed) return;
            yardimKutusu.Goster(YardimAnahtari());
            YardimYerlestir();
        }

        // Açık kırpma aracı, yerinde kırpma ya da sayfa görünümü.
        private string YardimAnahtari()
        {
            // The free-select tool has its own help key (the value of SerbestSecAraci), and every
            // other crop tool shares "kirpma". Without an open crop tool, an active in-place
            // session (yk) chooses "yerinde", otherwise "sayfa".
            if (KirpmaAcik) return goruntuleyici.Kirp.Arac == SerbestSecAraci ? SerbestSecAraci : "kirpma";
            return yk == null ? "sayfa" : "yerinde";
        }

        // Yardım kutusunu görüntüleyicinin yüzer alanının sağ altına koyar ve öne getirir.
        private void YardimYerlestir()
        {
            if (yardimKutusu == null || yardimKutusu.IsDisposed
                || goruntuleyici == null || goruntuleyici.IsDisposed) return;
            Rectangle alan = goruntuleyici.YuzerAlan;
            // The margin SbKenar is kept from the right and bottom edges. Math.Max keeps the box
            // from crossing the left and top edges when the area is smaller than the box: a 400 px
            // box in a 300 px wide area is placed at alan.Left.
            Point konum = new Point(
                Math.Max(alan.Left, alan.Right - SbKenar - yardimKutusu.Width),
                Math.Max(alan.Top, alan.Bottom - SbKenar - yardimKutusu.Height));
            // Location is set only when it changes, because many hooked events call this
            // repeatedly.
            if (yardimKutusu.Location != konum) yardimKutusu.Location = konum;

            // In WinForms z-order, child index 0 is frontmost. The box is raised only when
            // something, such as the crop strip, sits above it.
            if (goruntuleyici.Controls.GetChildIndex(yardimKutusu, false) > 0)
                yardimKutusu.BringToFront();
        }

        // Kutunun gösterdiği fotoğrafın öğedeki sayfa sırasını bulur; bulamazsa -1.
        private static int YkSayfaBul(KopyaBaskisi b, YerlesimKutusu k, TaramaOgesi og)
        {
            if (og.Sayfalar == null) return -1;

            // Önce kutudaki fotoğrafın kaynağı olan sayfa aranır.
            Dictionary<string, Bitmap> satir;
            Bitmap fot;
            GorselKaynagi gk;
            int q;
            // The chain follows the print's image for this item and face (a null face is looked up
            // as ""), that image's source record, and the page it came from.
            if (b.Gorseller.TryGetValue(k.Oge, out satir) &&
                satir.TryGetValue(k.Yuz ?? "", out fot) && fot != null &&
                b.Kaynaklar.TryGetValue(fot, out gk) && gk.Sayfa != null)
            {
                q = og.Sayfalar.IndexOf(gk.Sayfa);
                if (q >= 0) return q;
                // When the page object is not in the list by reference, an equal page is accepted
                // instead. It must have the same file and role, be marked, and have corners within
                // tolerance.
                for (q = 0; q < og.Sayfalar.Count; q++)
                {
                    TaramaSayfasi ay = og.Sayfalar[q];
                    if (ay.Dosya == gk.Sayfa.Dosya && ay.Rol == gk.Sayfa.Rol
                        && ay.Isaretli && YkAyniKose(ay.Koseler, gk.Sayfa.Koseler))
                        return q;
                }
            }

            // Yoksa işaretli sayfalar sırayla ön/arka yüzlere eşlenir.
            bool on = false;
            // Fallback: the first marked page not marked "arka" becomes "on", and every later
            // marked page becomes "arka". For example, marked pages x, y (no role) and z (role
            // "arka") map to on, arka, arka, so a box on face "arka" gets y. A "belge" face on a
            // "belge" item takes the first marked page.
            for (int i = 0; i < og.Sayfalar.Count; i++)
            {
                TaramaSayfasi sy = og.Sayfalar[i];
                if (!sy.Isaretli) continue;
                string yuz = sy.Rol == "arka" ? "arka" : on ? "arka" : "on";
                if (yuz == "on") on = true;
                if (yuz == k.Yuz || (k.Yuz == "belge" && og.Tur == "belge")) return i;
            }
            return -1;
        }

        // İki köşe dizisinin küçük bir payla aynı olup olmadığına bakar.
        private static bool YkAyniKose(double[] a, double[] b)
        {
            // Both null counts as equal, and exactly one null as different.
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                // The tolerance is absolute and applies to each coordinate separately.
                if (Math.Abs(a[i] - b[i]) > 0.05) return false;
            }
            return true;
        }

        // ---- Yerinde kırpma ----
        private bool YerindeKirp(string arac)
        {
            // If a session is already open, only its tool changes. A true return means the request
            // was handled.
            if (yk != null) { YkAracDegistir(arac); return true; }

            YerlesimKutusu k = duzSecili;
            TaramaKaydi kay = liste.SeciliKayit;
            KopyaBaskisi kb = duzBaski;
            TaramaIcerigi ic = sonIc;
            // A false return means in-place cropping does not apply here. Later failures return
            // true after showing a status message.
            if (k == null || kay == null || kb == null || ic == null
                || !DuzenlemeAcik() || k.Oge == null) return false;

            int oge = k.Oge.KayitOgesi;
            if (oge < 0 || ic.Ogeler == null || oge >= ic.Ogeler.Count) return false;
            TaramaOgesi og = ic.Ogeler[oge];

            int si = YkSayfaBul(kb, k, og);
            if (si < 0) { Durum("Kırpma açılamadı: sayfası bulunamadı.", Tasarim.ER); return true; }
            TaramaSayfasi ts = og.Sayfalar[si];
            // ts.Dosya indexes the content's stored file bytes and must be in range.
            if (ts.Dosya < 0 || ic.Dosyalar == null || ts.Dosya >= ic.Dosyalar.Count)
            { Durum("Kırpma açılamadı: fotoğraf yok.", Tasarim.ER); return true; }

            YerindeKirpma y = new YerindeKirpma();
            // The wait cursor covers only the decode. The finally block restores it on every path.
            Cursor = Cursors.WaitCursor;
            try
            {
                using (MemoryStream ms = new MemoryStream(ic.Dosyalar[ts.Dosya]))
                using (Image ham = Image.FromStream(ms, false, false))
                {
                    // Boy keeps the full-resolution size, and every stored corner is in full-size
                    // pixels. Foto is only a reduced copy used for measuring.
                    y.Boy = ham.Size;
                    int en = Math.Max(ham.Width, ham.Height);
                    // The longer side is capped at YkFotoEnCok. If the cap were 2000, a 4000×3000
                    // photo would get scale 0.5 and a 2000×1500 copy. Math.Max(1, …) prevents a
                    // zero dimension.
                    y.FotoOlcek = en > YkFotoEnCok ? (float)YkFotoEnCok / en : 1f;
                    y.Foto = new Bitmap(ham,
                        Math.Max(1, (int)Math.Round(ham.Width * y.FotoOlcek)),
                        Math.Max(1, (int)Math.Round(ham.Height * y.FotoOlcek)));
                }
            }
            catch (Exception h)
            {
                Durum(YkAcilamadiMetni + KisaNeden(h), Tasarim.ER);
                return true;
            }
            finally { Cursor = Cursors.Default; }

            y.Kutu = k;
            y.Klasor = kay.Klasor;
            y.Oge = oge;
            y.SayfaNo = si;
            // Converts degrees to quarter turns in 0..3, including negative angles: -90 gives -1 %
            // 4 = -1, then (-1 + 4) % 4 = 3. A value of 450 gives 1.
            y.Donus = (((ts.Dondur / 90) % 4) + 4) % 4;

            // A tilt is used only when the page has no stored corners. In that case the start quad
            // is the photo rotated by the tilt and shrunk by o so it stays inside the photo.
            double bas = YkEgim(kb, k, ts);
            double o = bas != 0 ? YkIcOran(y.Boy, bas) : 1d;
            // F0 is the start quad in full-size photo pixels, reordered by Donus so its corners
            // follow the printed orientation. K0 is the box's rectangle in mm, with its angle
            // converted from degrees to radians.
            PointF[] F0 = YkBasili(bas != 0 ? YkDondurulmus(y.Boy, bas) : YkKoseler(ts, y.Boy), y.Donus);
            PointF[] K0 = KirpmaVeri.Dikdortgen(new PointF((float)k.OrtaX, (float)k.OrtaY),
                k.G, k.H, k.Aci * Math.PI / 180d);
            y.T = KirpmaOlcum.Benzerlik(F0, K0);
            y.Ti = YkTers(y.T);
            // Unknown tool names fall back to "kimlik". The free-corner tools keep y.F, while the
            // rectangle tools keep C, W, H and A instead.
            y.Arac = arac == "serbest" || arac == "egik" || arac == SerbestSecAraci ? arac : "kimlik";
            if (y.Arac == "egik" || y.Arac == SerbestSecAraci)
            {
                PointF[] nesne = null;
                // Automatic detection is tried only for "egik" and only when KirpmaVeri.DikMi
                // accepts F0.
                if (y.Arac == "egik" && KirpmaVeri.DikMi(F0))
                {
                    try
                    {
                        // Measuring runs on the reduced Foto, so the seed point is multiplied by
                        // FotoOlcek and the detected corners are divided by it to return to
                        // full-size pixels.
                        OlcumFotografi fo = OlcumFotografi.Yap(Goruntu.BitmapOku(y.Foto));
                        PointF orta = YkOrta(F0);
                        PointF[] ham = KirpmaOlcum.Nesne(fo,
                            new PointF(orta.X * y.FotoOlcek, orta.Y * y.FotoOlcek), true);
                        if (ham != null)
                        {
                            nesne = new PointF[4];
                            for (int i = 0; i < 4; i++)
                            {
                                nesne[i] = new PointF(ham[i].X / y.FotoOlcek, ham[i].Y / y.FotoOlcek);
                            }
                        }
                    }
                    catch (Exception) { nesne = null; }
                }
                // Detected corners are rotated into F0's corner order. Without a detection, F0 is
                // used, shrunk by o when the tilt required it.
                PointF[] hedef = nesne != null ? YkHizala(nesne, F0)
                    : (o < 1d ? YkOlcekle(F0, o) : F0);
                y.F = new PointF[4];
                for (int i = 0; i < 4; i++) y.F[i] = YkUyg(y.T, hedef[i]);
                // A successful detection already moved the corners, so Enter will save them even
                // without a drag.
                y.Degisti = nesne != null;
            }
            else YkDikdortgen(y, o < 1d ? YkOlcekle(YkCerceveMm(y), o) : YkCerceveMm(y));
            // yk is assigned only after every step above has succeeded. From here on, YkBirak owns
            // the strip and Foto.
            yk = y;

            y.Serit = new YuzenSerit();
            y.Serit.Dugme("✕ Vazgeç", "Vazgeç (Esc): kayıt değişmez", false, delegate { YkKapat(false); });
            y.Serit.Dugme("✓ Uygula", "Uygula (Enter)", true, delegate { YkKapat(true); });
            goruntuleyici.Controls.Add(y.Serit);
            y.Serit.BringToFront();
            YardimYenile();
            YkSeritYaz();
            // The original shortcut text is saved only once, so a value left from an earlier
            // session is not overwritten with crop text.
            if (kisayolOnceki == null) kisayolOnceki = lKisayol.Text;
            YkKisayolYaz(YkKisayolYazisi);
            goruntuleyici.KirpVurgu = y.Arac;
            Durum("Köşeleri ya da kenarları çekin, içinden sürükleyin. Enter uygular, Esc vazgeçer.", Tasarim.TX2);
            goruntuleyici.Invalidate();
            goruntuleyici.Focus();
            return true;
        }

        // Açık yerinde kırpmada aracı değiştirir; serbest köşeler ile dikdörtgen arasında geçiş yapar.
        private void YkAracDegistir(string arac)
        {
            YerindeKirpma y = yk;
            // Normalizes the tool name in the same way as YerindeKirp.
            string yeni = arac == "serbest" || arac == "egik" || arac == SerbestSecAraci ? arac : "kimlik";
            if (y == null || yeni == y.Arac) return;
            if (yeni == "egik" || yeni == SerbestSecAraci)
            {
                // Switching to a free-corner tool starts from the current rectangle's corners,
                // unless free corners already exist.
                if (y.F == null) y.F = YkKoseler(y);
            }
            else
            {
                if (y.F != null)
                {
                    // Switching back fits a rectangle to the free corners and drops F.
                    // YkDikdortgen still sees the old tool here, so the card ratio is enforced
                    // separately below.
                    YkDikdortgen(y, y.F);
                    y.F = null;
                }
                if (yeni == "kimlik") y.H = y.W / KirpmaVeri.Oran;
            }
            y.Arac = yeni;
            // Any tool switch counts as a change, so Enter will save.
            y.Degisti = true;
            YkSeritYaz();
            goruntuleyici.KirpVurgu = yeni;
            goruntuleyici.Invalidate();
        }

        // Yerinde kırpmayı kapatır; uygula ise köşeleri fotoğraf piksellerine çevirip kaydeder.
        private void YkKapat(bool uygula)
        {
            YerindeKirpma y = yk;
            if (y == null) return;
            // Pressing Apply with no change falls through to the plain close path with an empty
            // status.
            if (uygula && y.Degisti)
            {
                // While isVar is set, the session stays open and the user is asked to retry.
                if (isVar)
                {
                    Durum("Önizleme hazırlanıyor. Birkaç saniye sonra yeniden Uygula'ya basın.", Tasarim.WA);
                    return;
                }
                PointF[] F = YkKoseler(y);
                PointF[] P = new PointF[4];
                // Corners go from the box frame back to full-size photo pixels through Ti.
                // YkKirpmaYonu then undoes the Donus reordering so the stored order matches the
                // page's own orientation.
                for (int i = 0; i < 4; i++) P[i] = YkUyg(y.Ti, F[i]);
                P = YkKirpmaYonu(P, y.Donus);
                double[] koseler = new double[8];
                for (int i = 0; i < 4; i++)
                {
                    // Each coordinate is clamped to the photo and rounded to one decimal. With a
                    // width of 1000, x = 1003.4 becomes 1000, -3.27 becomes 0, and 512.46 becomes
                    // 512.5.
                    koseler[i * 2] = Math.Round((double)Math.Max(0f, Math.Min((float)y.Boy.Width, P[i].X)), 1);
                    koseler[i * 2 + 1] = Math.Round((double)Math.Max(0f, Math.Min((float)y.Boy.Height, P[i].Y)), 1);
                }
                KoseGuncellemesi g = new KoseGuncellemesi();
                g.OgeNo = y.Oge;
                g.SayfaNo = y.SayfaNo;
                g.Koseler = koseler;
                g.Isaretli = true;
                IcerikAdimi("kırpma", liste.SeciliKayit);
                try
                {
                    // If the write fails, the method returns before YkBirak, so the session stays
                    // open for a retry or Esc.
                    TaramaDeposu.KoseleriYaz(y.Klasor, new List<KoseGuncellemesi> { g });
                }
                catch (Exception h)
                {
                    Durum("Kaydedilemedi: " + KisaNeden(h), Tasarim.ER);
                    return;
                }
                // After a save, the session, the print and the cached kimlik and filter results
                // are all dropped so they are rebuilt from the new corners.
                YkBirak();
                BaskiBirak();
                hazirKimlik = null;
                hazirFiltre = null;
                Durum(YkUygulandiMetni, Tasarim.TX2);
                Yenile();
                HazirlikIste();
                OnizlemeGuncelle();
                Dugmeler();
                return;
            }
            YkBirak();
            Durum(uygula ? "" : YkDegismediMetni, Tasarim.TX2);
            goruntuleyici.Invalidate();
        }

        // Yerinde kırpmanın şeridini ve fotoğrafını bırakır, kısayol yazısını geri koyar.
        private void YkBirak()
        {
            YerindeKirpma y = yk;
            if (y == null) return;
            // yk is cleared first, so every method called below already sees no open session.
            yk = null;
            if (y.Serit != null)
            {
                goruntuleyici.Controls.Remove(y.Serit);
                y.Serit.Dispose();
            }
            if (y.Foto != null) y.Foto.Dispose();
            goruntuleyici.KirpVurgu = null;
            // The saved shortcut text is restored only if the label still shows the crop text.
            // Text changed by something else in the meantime is left alone.
            if (kisayolOnceki != null && lKisayol.Text == YkKisayolYazisi)
            {
                YkKisayolYaz(kisayolOnceki);
                kisayolOnceki = null;
            }
            YardimYenile();
            goruntuleyici.Cursor = Cursors.Default;
            goruntuleyici.Invalidate();
        }

        /// <summary>
        /// Chooses the strip's guidance text from the current tool, with "kimlik" as the default.
        /// </summary>
        private void YkSeritYaz()
        {
            YerindeKirpma y = yk;
            if (y == null || y.Serit == null) return;
            y.Serit.Yazi = y.Arac == "egik" ? YkEgikYazisi
                : y.Arac == SerbestSecAraci ? YkSecimYazisi
                : y.Arac == "serbest" ? YkSerbestYazisi : YkKimlikYazisi;
        }

        /// <summary>
        /// The label width follows the measured text plus 32 px of padding.
        /// </summary>
        private void YkKisayolYaz(string metin)
        {
            lKisayol.Text = metin ?? "";
            lKisayol.Width = TextRenderer.MeasureText(lKisayol.Text, lKisayol.Font).Width + 32;
        }

        // Döndürülmüş dikdörtgenin bir köşesi sürüklenince karşı köşe sabit kalacak
        // şekilde yeni merkezi ve boyutu hesaplar.
        internal static void YkKoseHesap(PointF c0, double w0, double h0, double a0, int i,
            float dx, float dy, bool kimlik, out PointF c, out double w, out double h)
        {
            // Corners follow the sign table below: corner i is offset by (sw·w/2, sh·h/2) from the
            // centre along the rotated axes, so 0 is (-,-), 1 (+,-), 2 (+,+) and 3 (-,+), and
            // (i+2)%4 is the opposite corner.
            PointF[] F0 = KirpmaVeri.Dikdortgen(c0, w0, h0, a0);
            PointF karsiKose = F0[(i + 2) % 4];
            double ca = Math.Cos(a0), sa = Math.Sin(a0);
            int sw = (i == 0 || i == 3) ? -1 : 1, sh = i < 2 ? -1 : 1;
            // The vector from the fixed corner to the moved corner is projected onto the width
            // axis (cos, sin) and the height axis (-sin, cos). The sign makes the extent positive,
            // and the minimum of 8 stops the shape from flipping when it is dragged past the fixed
            // corner.
            double vx = F0[i].X + dx - karsiKose.X, vy = F0[i].Y + dy - karsiKose.Y;
            w = Math.Max(8, sw * (vx * ca + vy * sa));
            h = Math.Max(8, sh * (-vx * sa + vy * ca));
            // For the card tool the ratio KirpmaVeri.Oran is kept, and whichever side demands the
            // larger card wins.
            if (kimlik)
            {
                w = Math.Max(w, h * KirpmaVeri.Oran);
                h = w / KirpmaVeri.Oran;
            }
            // Example with angle 0: if the fixed corner 0 is at (30,40) and corner 2 moves to
            // (80,60), then v = (50,20), so w = 50 and h = 20, giving centre (55,50).
            c = new PointF((float)(karsiKose.X + ca * sw * w / 2 - sa * sh * h / 2),
                (float)(karsiKose.Y + sa * sw * w / 2 + ca * sh * h / 2));
        }

        // Afin dönüşümü bir noktaya uygular.
        private static PointF YkUyg(double[] A, PointF p)
        {
            // A is laid out as [a, b, c, d, e, f], so x' = a·x + c·y + e and y' = b·x + d·y + f.
            return new PointF((float)(A[0] * p.X + A[2] * p.Y + A[4]),
                (float)(A[1] * p.X + A[3] * p.Y + A[5]));
        }

        // Afin dönüşümün tersi.
        private static double[] YkTers(double[] A)
        {
            double a = A[0], b = A[1], c = A[2], d = A[3], e = A[4], f = A[5];
            // Inverts the 2×2 part by its determinant and moves the translation back through it.
            // For example, [2,0,0,2,10,20] inverts to [0.5,0,0,0.5,-5,-10].
            double det = a * d - b * c;
            return new double[] { d / det, -b / det, -c / det, a / det,
                (c * f - d * e) / det, (b * e - a * f) / det };
        }

        /// <summary>
        /// Returns the mean of the vertices, which is not the area centroid.
        /// </summary>
        private static PointF YkOrta(PointF[] q)
        {
            float x = 0f, y = 0f;
            foreach (PointF p in q)
            {
                x += p.X;
                y += p.Y;
            }
            return new PointF(x / q.Length, y / q.Length);
        }

        // Sayfanın kayıtlı köşeleri; yoksa fotoğrafın tamamı.
        private static PointF[] YkKoseler(TaramaSayfasi ts, Size boy)
        {
            // Stored corners count only when there are exactly eight numbers, read as x,y pairs.
            if (ts.Koseler == null || ts.Koseler.Length != 8) return KirpmaVeri.Tam(boy);
            PointF[] k = new PointF[4];
            for (int i = 0; i < 4; i++)
            {
                k[i] = new PointF((float)ts.Koseler[i * 2], (float)ts.Koseler[i * 2 + 1]);
            }
            return k;
        }

        // Köşesi kayıtlı olmayan belgede ölçülen yazı eğimi; yoksa 0.
        private static double YkEgim(KopyaBaskisi b, YerlesimKutusu k, TaramaSayfasi ts)
        {
            // Stored corners take priority over the tilt. A tilt is returned only from a source
            // flagged Belge whose Egim is a number.
            if (ts.Koseler != null && ts.Koseler.Length == 8) return 0d;
            Dictionary<string, Bitmap> satir;
            Bitmap fot;
            GorselKaynagi gk;
            if (b == null || k.Oge == null || !b.Gorseller.TryGetValue(k.Oge, out satir)
                || !satir.TryGetValue(k.Yuz ?? "", out fot) || fot == null
                || !b.Kaynaklar.TryGetValue(fot, out gk) || gk == null
                || !gk.Belge || double.IsNaN(gk.Egim))
                return 0d;
            return gk.Egim;
        }

        private static PointF[] YkDondurulmus(Size boy, double egim)
        {
            // YaziEgimi.Dortgen returns eight numbers, which are unpacked as four x,y points.
            double[] d = YaziEgimi.Dortgen(boy.Width, boy.Height, egim);
            PointF[] k = new PointF[4];
            for (int i = 0; i < 4; i++)
            {
                k[i] = new PointF((float)d[i * 2], (float)d[i * 2 + 1]);
            }
            return k;
        }

        // Eğik dörtgenin fotoğrafa sığması için gereken küçültme oranı.
        private static double YkIcOran(Size boy, double egim)
        {
            double r = Math.Abs(egim) * Math.PI / 180d;
            double cs = Math.Cos(r), sn = Math.Sin(r);
            double w = boy.Width, h = boy.Height;
            // A w×h rectangle rotated by r has a bounding box of (w·cos + h·sin) × (w·sin +
            // h·cos). The ratio scales that box back inside the photo. For example, a square at
            // 45° gives about 0.707. The result is never above 1.
            return Math.Min(1d, Math.Min(w / (w * cs + h * sn), h / (w * sn + h * cs)));
        }

        /// <summary>
        /// Scales each vertex toward or away from the vertex mean by the given ratio.
        /// </summary>
        private static PointF[] YkOlcekle(PointF[] q, double oran)
        {
            PointF orta = YkOrta(q);
            PointF[] s = new PointF[q.Length];
            for (int i = 0; i < q.Length; i++)
            {
                s[i] = new PointF((float)(orta.X + (q[i].X - orta.X) * oran),
                    (float)(orta.Y + (q[i].Y - orta.Y) * oran));
            }
            return s;
        }

        // Köşe sırasını sayfanın dönüşüne göre basılı yöne çevirir.
        private static PointF[] YkBasili(PointF[] q, int d)
        {
            PointF[] s = new PointF[4];
            // Rotates the corner order by d steps. With d = 1, s[0] = q[3] and s[1] = q[0].
            // YkKirpmaYonu writes through the same index, so applying both returns the original
            // order.
            for (int i = 0; i < 4; i++) s[i] = q[(i - d + 4) % 4];
            return s;
        }

        // YkBasili'nin tersi.
        private static PointF[] YkKirpmaYonu(PointF[] r, int d)
        {
            PointF[] s = new PointF[4];
            for (int i = 0; i < 4; i++) s[(i - d + 4) % 4] = r[i];
            return s;
        }

        // Nesne köşelerini, verilen dörtgene en yakın düşecek sıraya kaydırır.
        private static PointF[] YkHizala(PointF[] n, PointF[] q)
        {
            int kayma = 0;
            double enIyi = double.MaxValue;
            // Tries all four cyclic shifts and keeps the one with the smallest total squared
            // distance. Reversed order is not tried, and a tie keeps the smaller shift.
            for (int s = 0; s < 4; s++)
            {
                double t = 0d;
                for (int j = 0; j < 4; j++)
                {
                    PointF a = n[(j + s) % 4], b = q[j];
                    t += (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
                }
                if (t < enIyi)
                {
                    enIyi = t;
                    kayma = s;
                }
            }
            PointF[] h = new PointF[4];
            for (int i = 0; i < 4; i++) h[i] = n[(i + kayma) % 4];
            return h;
        }

        /// <summary>
        /// Returns the same rectangle as K0 in YerindeKirp: the box's own frame in mm.
        /// </summary>
        private static PointF[] YkCerceveMm(YerindeKirpma y)
        {
            return KirpmaVeri.Dikdortgen(new PointF((float)y.Kutu.OrtaX, (float)y.Kutu.OrtaY),
                y.Kutu.G, y.Kutu.H, y.Kutu.Aci * Math.PI / 180d);
        }

        private static void YkDikdortgen(YerindeKirpma y, PointF[] q)
        {
            PointF c;
            double w, h, a;
            // KirpmaVeri.Olcu fits the centre, size and angle to the quad. For the card tool the
            // height is then derived from the width.
            KirpmaVeri.Olcu(q, out c, out w, out h, out a);
            y.C = c;
            y.W = w;
            y.H = h;
            y.A = a;
            if (y.Arac == "kimlik") y.H = y.W / KirpmaVeri.Oran;
        }

        private static PointF[] YkKoseler(YerindeKirpma y)
        {
            // A clone is returned so callers can modify the corners without touching y.F.
            if (y.F == null) return KirpmaVeri.Dikdortgen(y.C, y.W, y.H, y.A);
            return (PointF[])y.F.Clone();
        }

        // mm noktasını ekran noktasına çevirir.
        private PointF YkEkran(PointF mm)
        {
            YerindeKirpma y = yk;
            // Uses one scale Px for both axes plus the offset Ox, Oy. It reads yk, so a session
            // must be open.
            return new PointF(y.Ox + mm.X * y.Px, y.Oy + mm.Y * y.Px);
        }

        // Fare noktasının döndürme tutamacına, köşeye, kenara, kutunun içine ya da
        // dışına denk geldiğini döndürür.
        private string YkVur(Point e, out int i)
        {
            YerindeKirpma y = yk;
            i = -1;
            PointF[] F = YkKoseler(y);
            PointF[] A = new PointF[4];
            for (int a = 0; a < 4; a++) A[a] = YkEkran(F[a]);

            // Priority order is the rotate handle (11 px), then corners (10 px), then edge
            // midpoints (9 px), then inside, then outside. For the rectangle, the handle sits 26
            // px from the midpoint of edge 0–1 along (sin A, -cos A), which is straight up when A
            // is 0.
            if (y.F == null)
            {
                PointF su = new PointF((A[0].X + A[1].X) / 2, (A[0].Y + A[1].Y) / 2);
                PointF du = new PointF(su.X + (float)Math.Sin(y.A) * 26,
                    su.Y - (float)Math.Cos(y.A) * 26);
                if (YkUz(e, du) < 11) return "dondur";
            }
            else if (y.Arac == SerbestSecAraci && YkUz(e, YkDonme(A)) < 11) return "dondur";

            for (int h = 0; h < 4; h++)
            {
                if (YkUz(e, A[h]) < 10) { i = h; return "kose"; }
            }
            // Kimlik kartında kenar tutamacı yok.
            if (y.Arac != "kimlik")
            {
                for (int j = 0; j < 4; j++)
                {
                    // Edge j runs from corner j to corner j+1, and j is returned as its index.
                    PointF o = new PointF((A[j].X + A[(j + 1) % 4].X) / 2,
                        (A[j].Y + A[(j + 1) % 4].Y) / 2);
                    if (YkUz(e, o) < 9) { i = j; return "kenar"; }
                }
            }
            if (YkIcinde(e, A)) return "tasi";
            return "disari";
        }

        private static float YkUz(PointF a, PointF b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        // Serbest dörtgende döndürme tutamacının yeri: üst kenarın ortasından dışarı doğru.
        private static PointF YkDonme(PointF[] s)
        {
            PointF orta = new PointF((s[0].X + s[1].X) / 2, (s[0].Y + s[1].Y) / 2);
            PointF mer = YkOrta(s);
            float dx = orta.X - mer.X, dy = orta.Y - mer.Y;
            float u = (float)Math.Sqrt(dx * dx + dy * dy);
            // When the edge midpoint lies within 1 px of the centre, no outward direction exists,
            // so the handle goes straight up.
            if (u < 1) return new PointF(orta.X, orta.Y - 26);
            return new PointF(orta.X + dx / u * 26, orta.Y + dy / u * 26);
        }

        // Dikdörtgen dörtgende bir köşe sürüklenince karşı köşe sabit kalarak yeni
        // köşeleri hesaplar.
        private static PointF[] YkDikdortgenKose(PointF[] F0, int i, float dx, float dy)
        {
            // The axes are taken from the current corners: yu runs along edge 0→1 and ye along
            // edge 0→3. If either edge is shorter than 0.01, the corners are returned unchanged.
            float pu = YkUz(F0[0], F0[1]), fi = YkUz(F0[0], F0[3]);
            if (pu < 0.01f || fi < 0.01f) return F0;
            PointF yu = new PointF((F0[1].X - F0[0].X) / pu, (F0[1].Y - F0[0].Y) / pu);
            PointF ye = new PointF((F0[3].X - F0[0].X) / fi, (F0[3].Y - F0[0].Y) / fi);

            PointF karsiKose = F0[(i + 2) % 4];
            float vx = F0[i].X + dx - karsiKose.X, vy = F0[i].Y + dy - karsiKose.Y;
            int sw = (i == 0 || i == 3) ? -1 : 1, sh = i < 2 ? -1 : 1;
            // Works like YkKoseHesap but on the corners' own axes rather than an angle, with a
            // minimum extent of 2.
            float en = Math.Max(2, sw * (vx * yu.X + vy * yu.Y));
            float boy = Math.Max(2, sh * (vx * ye.X + vy * ye.Y));
            PointF kc = new PointF(karsiKose.X + yu.X * sw * en / 2 + ye.X * sh * boy / 2,
                karsiKose.Y + yu.Y * sw * en / 2 + ye.Y * sh * boy / 2);
            // The corners are rebuilt in the order (-,-), (+,-), (+,+), (-,+) relative to yu and
            // ye, which matches the corners of F0 those axes were taken from.
            int[,] isaretler = { { -1, -1 }, { 1, -1 }, { 1, 1 }, { -1, 1 } };
            PointF[] dtr = new PointF[4];
            for (int b = 0; b < 4; b++)
                dtr[b] = new PointF(
                    kc.X + yu.X * isaretler[b, 0] * en / 2 + ye.X * isaretler[b, 1] * boy / 2,
                    kc.Y + yu.Y * isaretler[b, 0] * en / 2 + ye.Y * isaretler[b, 1] * boy / 2);
            return dtr;
        }

        // Serbest köşeleri fotoğrafta bulunan nesnenin köşelerine oturtur.
        private void YkOturt()
        {
            YerindeKirpma y = yk;
            if (y == null || y.F == null || y.Foto == null) return;
            PointF[] A = new PointF[4];
            // The free corners are converted to full-size photo pixels, and the seed point is
            // their mean.
            for (int a = 0; a < 4; a++) A[a] = YkUyg(y.Ti, y.F[a]);

            PointF[] nesne = null;
            try
            {
                OlcumFotografi fo = OlcumFotografi.Yap(Goruntu.BitmapOku(y.Foto));
                PointF orta = YkOrta(A);
                PointF[] ham = KirpmaOlcum.Nesne(fo,
                    new PointF(orta.X * y.FotoOlcek, orta.Y * y.FotoOlcek), true);
                if (ham != null)
                {
                    nesne = new PointF[4];
                    for (int i = 0; i < 4; i++)
                    {
                        nesne[i] = new PointF(ham[i].X / y.FotoOlcek, ham[i].Y / y.FotoOlcek);
                    }
                }
            }
            catch (Exception) { nesne = null; }

            if (nesne == null)
            {
                // If no object is found, the corners are left as they were.
                Durum("Burada nesne bulunamadı; köşeleri elle çekin.", Tasarim.WA);
                return;
            }
            // Detected corners are aligned to the current corner order before returning to the box
            // frame.
            PointF[] hedef = YkHizala(nesne, A);
            for (int i = 0; i < 4; i++) y.F[i] = YkUyg(y.T, hedef[i]);
            y.Degisti = true;
            Durum("Köşeler nesneye oturdu. Enter uygular, Esc vazgeçer.", Tasarim.TX2);
            goruntuleyici.Invalidate();
        }

        // Noktanın çokgenin içinde olup olmadığı.
        private static bool YkIcinde(PointF p, PointF[] q)
        {
            bool on = false;
            // Even-odd ray casting: each edge that crosses the horizontal line through p, to the
            // right of p, toggles the result. Horizontal edges fail the first test, so the
            // division is never by zero.
            for (int i = 0, j = q.Length - 1; i < q.Length; j = i++)
            {
                if ((q[i].Y > p.Y) != (q[j].Y > p.Y)
                    && p.X < (q[j].X - q[i].X) * (p.Y - q[i].Y) / (q[j].Y - q[i].Y) + q[i].X)
                    on = !on;
            }
            return on;
        }
    }
}
