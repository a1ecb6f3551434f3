/*
 * Runs the in-place crop overlay and the batch print or PDF of several selected scan records. A
 * mouse press saves a snapshot of the crop state on yk. Each move rebuilds the crop from that
 * snapshot and the page-millimetre offset since the press, and release only ends the drag; Enter
 * or Esc in YkTus closes or reverts. YkCiz paints the photo, the dimmed outside, the grid and the
 * handles from the same state, and adds a magnifier during corner or edge drags. Batch printing
 * walks a TopluIs one record at a time: preparing and printing run on Task.Run, and each step
 * returns through Don to the next TopluSonraki call, so one record is in progress at a time.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi
    {
        #region Yerinde kırpma

        /// <summary>
        /// Starts a drag. It records the part that was hit (in Is) and its index, and the press
        /// point in page millimetres. It also copies the centre, size, angle and free corners, so
        /// every later move and an Esc both work from this snapshot.
        /// </summary>
        private void YkFareAsagi(MouseEventArgs e)
        {
            var y = yk;
            if (e.Button != MouseButtons.Left) return;
            int i;
            var hedef = YkVur(e.Location, out i);
            if (hedef == "disari") { y.Is = null; return; } // Dikdörtgenin dışı yok sayılır
            y.Is = hedef; y.I = i; y.EkranSon = e.Location;
            y.BasMm = goruntuleyici.NoktaSayfaMm(y.Kutu.Sayfa, e.Location);
            y.C0 = y.C; y.W0 = y.W; y.H0 = y.H; y.A0 = y.A;
            // The free corners are cloned because moves write into F entry by entry; sharing one
            // array would make the snapshot drift with every move.
            y.F0 = y.F != null ? (PointF[])y.F.Clone() : null;
        }
        private void YkFareHareket(MouseEventArgs e)
        {
            var y = yk;
            // Sürükleme yoksa yalnız kursör şeklini imlecin altındaki tutamağa göre ver
            if (y.Is == null || (e.Button & MouseButtons.Left) == 0)
            {
                int i;
                var hedef = YkVur(e.Location, out i);
                goruntuleyici.Cursor =
                    hedef == "dondur" ? Cursors.Hand :
                    hedef == "tasi" ? Cursors.SizeAll :
                    (hedef == "kose" || hedef == "kenar") ? Cursors.Cross :
                    Cursors.Default;
                return;
            }
            // EkranSon is the screen point that the magnifier centres on.
            y.EkranSon = e.Location;
            var simdi = goruntuleyici.NoktaSayfaMm(y.Kutu.Sayfa, e.Location);
            // The offset is taken from the press point, not from the previous move, so every event
            // recomputes the shape from the snapshot and errors never build up.
            float dx = simdi.X - y.BasMm.X, dy = simdi.Y - y.BasMm.Y;
            // Cosine and sine of the starting angle, used by the rectangle edge drag to turn the
            // page offset into the rectangle's own axes.
            double c = Math.Cos(y.A0), s = Math.Sin(y.A0);

            if (y.Is == "tasi")
            {
                if (y.F0 != null)
                    for (int j = 0; j < 4; j++)
                        y.F[j] = new PointF(y.F0[j].X + dx, y.F0[j].Y + dy);
                else
                    y.C = new PointF(y.C0.X + dx, y.C0.Y + dy);
            }
            else if (y.Is == "dondur" && y.F0 != null)
            {
                // Serbest seçim: dört köşe köşelerin merkezi etrafında döner
                var m = YkOrta(y.F0);
                // The turn angle is how much the pointer's direction, seen from the centroid of
                // the starting corners, has changed since the press.
                double aci = Math.Atan2(simdi.Y - m.Y, simdi.X - m.X)
                    - Math.Atan2(y.BasMm.Y - m.Y, y.BasMm.X - m.X);
                // Shift snaps to multiples of π/12 (15°). For example, 0.30 rad gives 0.30 /
                // 0.2618 ≈ 1.15, which rounds to 1, so the angle becomes 0.2618.
                if ((ModifierKeys & Keys.Shift) != 0) aci = Math.Round(aci / (Math.PI / 12)) * (Math.PI / 12);
                float co = (float)Math.Cos(aci), si = (float)Math.Sin(aci);
                var yeniF = new PointF[4];
                for (int j = 0; j < 4; j++)
                {
                    float px = y.F0[j].X - m.X, py = y.F0[j].Y - m.Y;
                    // Standard 2D rotation of each corner's offset from m, then shifted back by m.
                    yeniF[j] = new PointF(m.X + px * co - py * si, m.Y + px * si + py * co);
                }
                y.F = yeniF;
            }
            else if (y.Is == "dondur")
            {
                // The rectangle angle is the starting angle plus the pointer's turn around the
                // starting centre. Here Shift snaps the resulting absolute angle, while the free
                // case snaps only the turn.
                double aci = y.A0 + Math.Atan2(simdi.Y - y.C0.Y, simdi.X - y.C0.X)
                    - Math.Atan2(y.BasMm.Y - y.C0.Y, y.BasMm.X - y.C0.X);
                if ((ModifierKeys & Keys.Shift) != 0) aci = Math.Round(aci / (Math.PI / 12)) * (Math.PI / 12);
                y.A = aci;
            }
            else if (y.Is == "kose")
            {
                // Shift with the free-selection tool keeps the quad rectangular through
                // YkDikdortgenKose; otherwise a free corner moves alone.
                if (y.F0 != null && y.Arac == SerbestSecAraci && (ModifierKeys & Keys.Shift) != 0)
                {
                    // Dikdörtgen kısıtı: karşı köşe sabit, öteki ikisi aynı döndürmede durur
                    y.F = YkDikdortgenKose(y.F0, y.I, dx, dy);
                }
                else if (y.F0 != null)
                {
                    // The move is tried on a copy and kept only if KirpmaOlcum.Disbukey accepts
                    // it. A rejected move leaves F at its last accepted shape, not at the
                    // snapshot.
                    var izlek = (PointF[])y.F0.Clone();
                    izlek[y.I] = new PointF(y.F0[y.I].X + dx, y.F0[y.I].Y + dy);
                    if (KirpmaOlcum.Disbukey(izlek)) y.F = izlek; // Çakışan / yarım dönüş köşeleri reddedilir
                }
                else
                {
                    PointF merkez; double w, h;
                    // Rectangle corner resizing goes to YkKoseHesap. It gets the snapshot, the
                    // corner index, the offset and whether the "kimlik" tool is active, and
                    // returns the new centre and size.
                    YkKoseHesap(y.C0, y.W0, y.H0, y.A0, y.I, dx, dy, y.Arac == "kimlik", out merkez, out w, out h);
                    y.C = merkez; y.W = w; y.H = h;
                }
            }
            else if (y.Is == "kenar")
            {
                if (y.F0 != null)
                {
                    // Both ends of the edge get the same offset, so the edge slides parallel to
                    // itself.
                    int j = (y.I + 1) % 4; // I'nci kenarın köşeleri: I ve I+1
                    var izlek = (PointF[])y.F0.Clone();
                    izlek[y.I] = new PointF(y.F0[y.I].X + dx, y.F0[y.I].Y + dy);
                    izlek[j] = new PointF(y.F0[j].X + dx, y.F0[j].Y + dy);
                    if (KirpmaOlcum.Disbukey(izlek)) y.F = izlek; // Çakışan / yarım dönüş köşeleri reddedilir
                }
                else
                {
                    // Sınır çizgisi: suretin yerel eksenlerine göre (0 üst, 1 sağ, 2 alt, 3 sol)
                    double lx = dx * c + dy * s;          // Sağa/sola çekip bırakma
                    // lx and ly rotate the page offset back by A0, giving the movement along the
                    // rectangle's own width and height.
                    double ly = -dx * s + dy * c;         // Aşağı/yukarı çekip bırakma
                    // Edges in local coordinates around the centre. Only the dragged edge moves,
                    // and it is clamped so that side stays at least 8 units from the opposite one.
                    double x1 = -y.W0 / 2, x2 = y.W0 / 2, z1 = -y.H0 / 2, z2 = y.H0 / 2;
                    if (y.I == 0) z1 = Math.Min(z1 + ly, z2 - 8);
                    else if (y.I == 2) z2 = Math.Max(z2 + ly, z1 + 8);
                    else if (y.I == 3) x1 = Math.Min(x1 + lx, x2 - 8);
                    else x2 = Math.Max(x2 + lx, x1 + 8);
                    // Example: A0 = 0, W0 = 100, H0 = 60, top edge (I = 0) dragged down by dy =
                    // 10. Then ly = 10, z1 = -20, z2 = 30, so H = 50, W = 100, and the centre
                    // moves 5 down while the bottom edge stays put.
                    y.W = x2 - x1; y.H = z2 - z1;
                    // The local midpoint of the new edges is rotated by A0 and added to the
                    // starting centre.
                    y.C = new PointF((float)(y.C0.X + c * (x1 + x2) / 2 - s * (z1 + z2) / 2),
                                     (float)(y.C0.Y + s * (x1 + x2) / 2 + c * (z1 + z2) / 2));
                }
            }
            // Degisti marks the crop as edited, whichever part was dragged.
            y.Degisti = true;
            goruntuleyici.Invalidate();
        }
        private void YkFareYukari()
        {
            var y = yk;
            // Returns at once when no crop is active.
            if (y == null) return;
            y.Is = null; // Sınırlar korunur; Enter onayı uygular
            goruntuleyici.Invalidate();
        }

        /// <summary>Yerinde kırpmanın klavye kısayolları.
        /// - Enter         kırpmayı onayla
        /// - Araç harfleri aracı değiştirir (Shift basılı değilken)
        /// - Esc           sürükleme sürerken onu geri alır, yoksa kırpmayı kapatır
        /// - Ok tuşları    0,5 mm kaydır, Shift ile 5 mm</summary>
        private bool YkTus(Keys tus)
        {
            var y = yk;
            var anahtar = tus & Keys.KeyCode;
            bool sift = (tus & Keys.Shift) != 0;
            // Ctrl or Alt combinations return false so that other handlers can take them.
            if ((tus & (Keys.Control | Keys.Alt)) != 0) return false;

            if (anahtar == Keys.Return) { YkKapat(true); return true; }

            // Tool letters count only without Shift. Shift plus a letter falls through to the
            // arrow check, ends with no movement and is swallowed.
            string arac = sift ? null : KirpTusAraci(anahtar);
            if (arac != null) { YkAracDegistir(arac); return true; }
            if (anahtar == Keys.Escape)
            {
                // Reverting restores the snapshot from the press, so Esc mid-drag undoes only this
                // drag, not earlier ones.
                if (y.Is != null) { y.Is = null; YkGeriAl(y); goruntuleyici.Invalidate(); return true; } // Süren sürükleme geri alınır
                YkKapat(false);
                return true;
            }
            // The step is in the same units as the page coordinates: 0.5, or 5 with Shift.
            float adim = sift ? 5 : 0.5f;
            float dxx = anahtar == Keys.Right ? adim : anahtar == Keys.Left ? -adim : 0;
            float dyy = anahtar == Keys.Down ? adim : anahtar == Keys.Up ? -adim : 0;
            // Any other key still returns true, so it is consumed while the crop is open.
            if (dxx == 0 && dyy == 0) return true;
            // Nudges change only the current shape; the snapshot fields are taken again at the
            // next press.
            if (y.F != null)
                for (int j = 0; j < 4; j++) y.F[j] = new PointF(y.F[j].X + dxx, y.F[j].Y + dyy);
            else y.C = new PointF(y.C.X + dxx, y.C.Y + dyy);
            y.Degisti = true;
            goruntuleyici.Invalidate();
            return true;
        }
        private static void YkGeriAl(YerindeKirpma y)
        {
            // Also used mid-drag by Esc; F is cloned again so the snapshot stays intact for
            // another revert.
            y.C = y.C0; y.W = y.W0; y.H = y.H0; y.A = y.A0;
            if (y.F0 != null) y.F = (PointF[])y.F0.Clone();
        }

        /// <summary>Yerinde kırpma katmanı: fotoğraf, karartılmış dış alan, üçte bölme çizgileri ve tutamaçlar</summary>
        private void YkCiz(Graphics g, float s, float ox, float oy)
        {
            var y = yk;
            y.Px = s; y.Ox = ox; y.Oy = oy; // Çizim ölçeği ve kaydırması saklanır
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Fotoğrafın dört köşesi ekranda
            var fotoKoseleri = new PointF[]
            {
                YkEkran(YkUyg(y.T, new PointF(0, 0))),
                YkEkran(YkUyg(y.T, new PointF(y.Boy.Width, 0))),
                YkEkran(YkUyg(y.T, new PointF(y.Boy.Width, y.Boy.Height))),
                YkEkran(YkUyg(y.T, new PointF(0, y.Boy.Height))),
            };
            // While a drag is running the photo uses plain bilinear filtering; at rest it uses
            // high-quality bilinear.
            g.InterpolationMode = y.Is != null
                ? InterpolationMode.Bilinear : InterpolationMode.HighQualityBilinear;
            // With three points, DrawImage maps the image's upper-left, upper-right and lower-left
            // corners; the fourth corner follows from them, so index 2 is left out.
            g.DrawImage(y.Foto, new[] { fotoKoseleri[0], fotoKoseleri[1], fotoKoseleri[3] });

            // Kırpma dörtgeninin ekran köşeleri
            var f = YkKoseler(y);
            var fq = new PointF[4];
            for (int i = 0; i < 4; i++) fq[i] = YkEkran(f[i]);

            // Dörtgenin dışındaki fotoğraf yarı şeffaf karartılır; yalnız kırpılacak alan parlak kalır.
            using (var yol = new GraphicsPath(FillMode.Alternate))
            using (var b = new SolidBrush(Color.FromArgb(148, 20, 24, 36)))
            {
                // With Alternate fill, the area inside both polygons is covered twice and stays
                // unfilled, so only the photo outside the crop is darkened.
                yol.AddPolygon(fotoKoseleri); yol.AddPolygon(fq); g.FillPath(b, yol);
            }
            // A wide dark outline is drawn first and a narrower coloured one on top, so the border
            // shows against both light and dark photos.
            using (var p = new Pen(Color.FromArgb(217, 20, 24, 36), 4f) { LineJoin = LineJoin.Round })
                g.DrawPolygon(p, fq);
            using (var p = new Pen(Color.FromArgb(157, 146, 255), 2.2f) { LineJoin = LineJoin.Round })
                g.DrawPolygon(p, fq);

            // Üçte bölme yalnız etkili alan içinde; dikdörtgenin dışı çizgisiz kalır.
            var eski = g.Save();
            // The clip intersects the existing one; the Save and Restore around it undo it before
            // the handles are drawn.
            using (var yol = new GraphicsPath()) { yol.AddPolygon(fq); g.SetClip(yol, CombineMode.Intersect); }
            using (var p = new Pen(Color.FromArgb(128, 255, 255, 255), 1f))
                for (int k = 1; k <= 2; k++)
                {
                    float o = k / 3f;
                    // For k = 1 and 2, each line joins points at the same fraction on opposite
                    // edges, so the grid follows a rotated or skewed quad.
                    g.DrawLine(p, YkAra(fq[0], fq[1], o), YkAra(fq[3], fq[2], o));
                    g.DrawLine(p, YkAra(fq[0], fq[3], o), YkAra(fq[1], fq[2], o));
                }
            g.Restore(eski);

            var vurguRengi = Color.FromArgb(108, 92, 231);
            using (var beyaz = new SolidBrush(Color.White))
            using (var p = new Pen(vurguRengi, 2f))
            {
                // Döndürme tutamacı dikdörtgende ve serbest seçimde çizilir.
                if (y.F == null || y.Arac == SerbestSecAraci)
                {
                    var orta = YkAra(fq[0], fq[1], .5f);
                    // In rectangle mode the handle sits 26 pixels from the top-edge midpoint along
                    // (sin A, -cos A): straight up at A = 0, straight right at A = π/2. In free
                    // mode YkDonme places it.
                    var t = y.F == null
                        ? new PointF(orta.X + (float)Math.Sin(y.A) * 26, orta.Y - (float)Math.Cos(y.A) * 26)
                        : YkDonme(fq);
                    g.DrawLine(p, orta, t); g.FillEllipse(beyaz, t.X - 7, t.Y - 7, 14, 14);
                    g.DrawEllipse(p, t.X - 7, t.Y - 7, 14, 14);
                }
                foreach (var k in fq)
                {
                    // Free-corner mode draws round corner handles; rectangle mode draws square
                    // ones.
                    if (y.F != null)
                    {
                        g.FillEllipse(beyaz, k.X - 6.5f, k.Y - 6.5f, 13, 13);
                        g.DrawEllipse(p, k.X - 6.5f, k.Y - 6.5f, 13, 13);
                    }
                    else
                    {
                        g.FillRectangle(beyaz, k.X - 5.5f, k.Y - 5.5f, 11, 11);
                        g.DrawRectangle(p, k.X - 5.5f, k.Y - 5.5f, 11, 11);
                    }
                }
                // Sınır çizgisi tutamaçları: üst / sağ / alt / sol orta noktalar — kimlik aracında yok
                if (y.Arac != "kimlik")
                    for (int k = 0; k < 4; k++)
                    {
                        // Midpoint of edge k, between corner k and corner k+1, with index 4
                        // wrapping to 0.
                        var m = YkAra(fq[k], fq[(k + 1) % 4], .5f);
                        g.FillEllipse(beyaz, m.X - 4.5f, m.Y - 4.5f, 9, 9);
                        g.DrawEllipse(p, m.X - 4.5f, m.Y - 4.5f, 9, 9);
                    }
            }
            // Köşe ya da kenar sürüklenirken büyüteç
            if (y.Is == "kose" || y.Is == "kenar") YkBuyutec(g, fotoKoseleri);

            // The strip is placed only when no drag is running, above the top-left of the quad's
            // bounding box.
            if (y.Serit != null && y.Is == null)
            {
                float minX = float.MaxValue, minY = float.MaxValue;
                foreach (var k in fq) { minX = Math.Min(minX, k.X); minY = Math.Min(minY, k.Y); }
                // The strip gets 26 extra pixels of height to clear when the rotation handle is
                // shown, which is the same condition used for drawing the handle.
                int ySeritMesajli = y.F == null || y.Arac == SerbestSecAraci
                    ? SeritY + 26 : SeritY;
                // x is at most the client width minus the strip width minus 8, and at least 26; if
                // the window is too narrow, 26 wins. y is never above 48.
                var p = new Point((int)Math.Max(26, Math.Min(goruntuleyici.ClientSize.Width - y.Serit.Width - 8, minX)),
                                  (int)Math.Max(48, minY - ySeritMesajli));
                // Location is set only when it differs, so a repaint does not move the strip for
                // nothing.
                if (y.Serit.Location != p) y.Serit.Location = p;
            }
        }
        private static PointF YkAra(PointF a, PointF b, float k)
        {
            // Linear interpolation: k = 0 gives a, k = 1 gives b. For example, a = (0,0), b =
            // (30,60), k = 1/3 gives (10,20).
            return new PointF(a.X + (b.X - a.X) * k, a.Y + (b.Y - a.Y) * k);
        }

        /// <summary>Sürüklenen noktanın çevresini dört kat büyüten yuvarlak mercek</summary>
        private void YkBuyutec(Graphics g, PointF[] fq)
        {
            var y = yk;
            var imlec = y.EkranSon;
            // The lens centre is 92 px up and to the left of the pointer. When that would be less
            // than 90 from the top or left, it flips below or to the right.
            float mx = imlec.X - 92, my = imlec.Y - 92;
            if (mx < 90) mx = imlec.X + 92;
            if (my < 90) my = imlec.Y + 92;
            var eski = g.Save();
            using (var yol = new GraphicsPath())
            {
                // Circular clip with a diameter of 128 px around the lens centre.
                yol.AddEllipse(mx - 64, my - 64, 128, 128);
                g.SetClip(yol, CombineMode.Intersect);
            }
            using (var zemin = new SolidBrush(Color.FromArgb(136, 136, 136)))
                g.FillRectangle(zemin, mx - 64, my - 64, 128, 128);
            // These three transforms map the pointer position onto the lens centre at four times
            // the scale: a point 10 px right of the pointer lands 40 px right of the centre.
            g.TranslateTransform(mx, my);
            g.ScaleTransform(4, 4);
            g.TranslateTransform(-imlec.X, -imlec.Y);
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            // fq here holds the photo corners passed in by YkCiz, so the photo is drawn again
            // under the zoom.
            g.DrawImage(y.Foto, new[] { fq[0], fq[1], fq[3] });
            var f = YkKoseler(y);
            var kq = new PointF[4];
            for (int k = 0; k < 4; k++) kq[k] = YkEkran(f[k]);
            // A 0.5 pen is scaled by 4, so the outline shows about 2 px wide.
            using (var p = new Pen(Color.FromArgb(108, 92, 231), 0.5f))
                g.DrawPolygon(p, kq);
            // Restore removes the clip and transforms, so the crosshair and ring are drawn at
            // normal scale around the lens centre.
            g.Restore(eski);
            using (var p = new Pen(Color.FromArgb(242, 214, 69, 69), 1f))
            {
                g.DrawLine(p, mx - 12, my, mx + 12, my);
                g.DrawLine(p, mx, my - 12, mx, my + 12);
            }
            using (var p = new Pen(Color.White, 3f))
                g.DrawEllipse(p, mx - 64, my - 64, 128, 128);
        }
        #endregion

        #region Toplu baskı
        /// <summary>Birden çok kayıt seçiliyken Yazdır / PDF düğmeleri hepsini sırayla basar; PDF'de sayfalar tek dosyada
        /// toplanır. Alanları seçilmemiş ya da boş kayıtlar atlanır.</summary>
        private bool TopluSecimVar() { return liste != null && liste.SeciliKayitlar.Count > 1; }
        private bool TopluOlur()
        {
            // A batch cannot start while the window is closed or while a batch is running or
            // queued.
            if (kapandi || topluIs != null || topluBekleyen != null) return false;
            foreach (var k in liste.SeciliKayitlar) if (!k.IsaretlenecekVar) return true; // Basılabilir en az bir kayıt gerekir
            return false;
        }
        /// <summary>Tek seçimde tek baskı, çoklu seçimde toplu baskı</summary>
        private void YazdirKomutu() { if (TopluSecimVar()) TopluBaslat(false); else YazdirBaslat(); }
        private void PdfKomutu()
        {
            if (TopluSecimVar()) TopluBaslat(true);
            else PdfKaydet();
        }
        /// <summary>Kısayolların uygunluk hali</summary>
        private bool YazdirKomutuOlur() { return TopluSecimVar() ? TopluOlur() : bYazdir.Enabled; }
        private bool PdfKomutuOlur() { return TopluSecimVar() ? TopluOlur() : bPdf.Enabled; }
        private void TopluDugmeleri()
        {
            // Returns when the side buttons do not exist.
            if (bYazdirSag == null) return;
            int n = liste.SeciliKayitlar.Count;
            bool toplu = n > 1;
            // The count suffix reads like " (3)" for three selected records.
            string sonek = " (" + n.ToString(CultureInfo.InvariantCulture) + ")";
            string yazdirYazi = toplu ? SecilenleriYazdirMetni + sonek : "Yazdır";
            string pdfYazi = toplu ? TekPdfMetni + sonek : "PDF kaydet";
            if (bYazdirSag.Text != yazdirYazi) bYazdirSag.Text = yazdirYazi;
            if (bPdfSag.Text != pdfYazi) bPdfSag.Text = pdfYazi;
            // The enabled state is set here only for batches; for a single selection it stays as
            // other code set it.
            if (toplu)
            {
                bool acik = TopluOlur();
                bYazdirSag.Enabled = acik;
                bPdfSag.Enabled = acik;
            }
            // The Enter hint follows the print button's enabled state.
            lEnterSag.Visible = bYazdirSag.Enabled;
        }
        private void TopluBaslat(bool pdf)
        {
            if (!TopluOlur()) return;
            var t = new TopluIs { Pdf = pdf };
            foreach (var k in liste.SeciliKayitlar)
            {
                if (k.IsaretlenecekVar) t.Atlanan++; // Girilmemiş kayıt sessizce baskıya girmez
                else t.Kayitlar.Add(k);
            }

            // Görünen belge, araç çubuğundaki güncel ayarlarıyla basılır; öteki kayıtlar kendi kayıtlı ayarlarıyla.
            var secili = liste.SeciliKayit;
            // With no current selection the visible-record fields stay empty, and every record
            // uses its own saved settings.
            if (secili != null)
            {
                t.GorunenKimlik = secili.Kimlik;
                t.GorunenFiltre = EtkinFiltre(secili);
                t.GorunenKoyuluk = koyuluk;
                t.GorunenBaski = EtkinBaski(secili);
            }

            if (!pdf && !ayarlar.KopyaSessiz) // Sessiz kopya kapalıysa yazıcı bütün iş için bir kez sorulur
            {
                using (var d = new PrintDialog())
                {
                    d.UseEXDialog = true; d.AllowSomePages = false;
                    d.AllowSelection = false; d.AllowPrintToFile = false;
                    var bs = new PrinterSettings();
                    // The dialog is preset to the printer of the first printable record's list;
                    // TopluOlur guarantees there is at least one. Cancel drops the whole batch
                    // before anything is queued.
                    string listeYazicisi = ayarlar.ListeYazicisi(ListeNo(t.Kayitlar[0]));
                    if (!string.IsNullOrEmpty(listeYazicisi)) bs.PrinterName = listeYazicisi;
                    d.PrinterSettings = bs;
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    t.Yazici = d.PrinterSettings.PrinterName;
                    t.YaziciSecildi = true;
                }
            }
            // While another job runs, the batch waits in topluBekleyen until TopluBekleyeniBaslat
            // starts it.
            if (isVar) { topluBekleyen = t; Dugmeler(); return; }
            TopluSonraki(t);
        }
        /// <summary>Süren iş bitince bekleyen toplu işi başlatır</summary>
        private bool TopluBekleyeniBaslat()
        {
            var t = topluBekleyen; if (t == null) return false;
            // The field is cleared before starting, so the same batch cannot be started twice.
            topluBekleyen = null;
            TopluSonraki(t);
            return true;
        }
        /// <summary>
        /// Runs one step of a batch: it marks the window busy, finishes when Sira passes the end,
        /// and otherwise prepares record Sira in the background. Every path through TopluHazir and
        /// TopluBasildi advances Sira or ends the batch, so the steps form a loop across threads.
        /// </summary>
        private void TopluSonraki(TopluIs t)
        {
            topluIs = t; isVar = true;
            if (!t.Pdf) yazdiriliyor = true;
            if (t.Sira >= t.Kayitlar.Count) { TopluBitir(t); return; }
            var k = t.Kayitlar[t.Sira];
            string ileti = t.Pdf ? "PDF hazırlanıyor… " : "Yazdırılıyor… ";
            // For example, the third of five records shows "3/5".
            string sf = (t.Sira + 1).ToString(CultureInfo.InvariantCulture) + "/" + t.Kayitlar.Count.ToString(CultureInfo.InvariantCulture);
            Durum(ileti + sf, Tasarim.TX2);
            Ilerleme(ileti + sf);
            Dugmeler();
            string kimlik = k.Kimlik, klasor = k.Klasor;
            bool gorunen = kimlik == t.GorunenKimlik; // Görünen belge araç çubuğunun şu anki ayarlarıyla basılır
            // Other records fall back to their saved filter, or "orijinal" when they have none,
            // and their darkness is taken as 0.
            string filtre = gorunen ? t.GorunenFiltre : (String.IsNullOrEmpty(k.Filtre) ? "orijinal" : k.Filtre);
            int parlaklik = KoyulukParlakligi(gorunen ? t.GorunenKoyuluk : 0);
            // DuzenOku and TemizleAcik run here on the calling thread; the task only reads the
            // folder and builds the print.
            DuzenOku(k); bool temizle = TemizleAcik(k);
            Task.Run(() =>
            {
                KopyaBaskisi b = null; Exception hata = null;
                try
                {
                    var icerik = KopyaCikti.Oku(klasor); ListeNoKaydet(kimlik, icerik);
                    b = SablonluHazirla(icerik, kimlik, filtre, parlaklik, temizle);
                }
                catch (Exception e) { hata = e; if (b != null) b.Dispose(); b = null; }
                // Don gets two callbacks: the first continues with TopluHazir, the second disposes
                // the prepared print if that cannot run.
                Don(() => TopluHazir(t, k, b, hata),
                    () => { if (b != null) b.Dispose(); });       // Geri dönülemezse hazırlanan baskı bırakılır
            });
        }
        private void TopluHazir(TopluIs t, TaramaKaydi k, KopyaBaskisi b, Exception hata)
        {
            // Every callback checks kapandi first, because the window may have closed while the
            // task ran.
            if (kapandi)
            {
                if (b != null) b.Dispose();
                TopluBirak(t); return;                            // Pencere kapandıysa iş bırakılır
            }
            // A failed, flagged, layout-less or empty print counts as skipped and the loop goes
            // on; one bad record does not stop the batch.
            if (hata != null || b == null || b.Isaretlenecek || b.Yerlesim == null || BaskiBos(b))
            {
                if (b != null) b.Dispose();
                t.Atlanan++; t.Sira++; TopluSonraki(t); return;
            }
            var ayar = KayitBaskisi(k, t);
            var katman = BaskiCizim.Duzen(ayar, DateTime.Now);
            // For PDF the prints stay undisposed, kept with their overlay and record, and their
            // pages are added up; TopluBitir writes them together.
            if (t.Pdf) { t.Baskilar.Add(b); t.Katmanlar.Add(katman); t.Hazirlanan.Add(k); t.Sayfa += b.Yerlesim.Sayfa; t.Sira++; TopluSonraki(t); return; }
            // The printer is the one chosen in the dialog, or else the record's list printer; the
            // scale is looked up for the default printer when none is set.
            var yazici = t.YaziciSecildi ? t.Yazici : ayarlar.ListeYazicisi(ListeNo(k));
            double olcek = ayarlar.YaziciOlcegi(string.IsNullOrEmpty(yazici) ? VarsayilanYazici() : yazici);
            // The plan splits the faces into print jobs based on whether the printer prints both
            // sides and on the ArkaliOnlu setting.
            var plan = KopyaYazdirma.Planla(b.Yerlesim, KopyaYazdirma.CiftYuzBasarMi(yazici), ayarlar.ArkaliOnlu);
            if (plan.Isler.Count == 0) { b.Dispose(); t.Atlanan++; t.Sira++; TopluSonraki(t); return; }
            // Copies are clamped to 1 through Baski.EnCokNusha, so a record with 0 copies prints
            // once.
            TopluBas(t, k, b, yazici, plan, 0, Math.Max(1, Math.Min(Baski.EnCokNusha, ayar.Nusha)), katman, olcek);
        }
        /// <summary>Planın bir işindeki yüzleri arka planda yazıcıya gönderir; bitince TopluBasildi sürdürür</summary>
        private void TopluBas(TopluIs t, TaramaKaydi k, KopyaBaskisi b, string yazici, YazdirmaPlani plan, int sira, int nusha, BaskiKatmani katman, double olcek)
        {
            // This call sends only the faces of job number sira.
            var yuzler = plan.Isler[sira];
            Task.Run(() =>
            {
                Exception hata = null;
                try
                {
                    // The document is disposed after Print by the using block; the title falls
                    // back to "SeldeTor" when Baslik is empty.
                    using (var belge = KopyaYazdirma.BelgeHazirla(yazici, b.Yerlesim, yuzler, b.Gorsel, plan.CiftYuz, String.IsNullOrEmpty(b.Baslik) ? "SeldeTor" : b.Baslik, nusha, katman, olcek)) belge.Print();
                }
                catch (Exception e) { hata = e; }
                Don(() => TopluBasildi(t, k, b, yazici, plan, sira, nusha, katman, olcek, hata),
                    () => b.Dispose()); // Geri dönülemezse baskı bırakılır
            });
        }
        private void TopluBasildi(TopluIs t, TaramaKaydi k, KopyaBaskisi b, string yazici, YazdirmaPlani plan, int sira, int nusha, BaskiKatmani katman, double olcek, Exception hata)
        {
            if (kapandi) { b.Dispose(); TopluBirak(t); return; }
            // When more jobs remain after a successful one and CevirmeGerekir is set, the user is
            // asked to flip the paper. Declining, or a closed window, counts the record as
            // skipped.
            if (hata == null && sira + 1 < plan.Isler.Count)
            {
                bool devam = !plan.CevirmeGerekir || OnayPenceresi.Sor(this, "Arka yüzler", "Kağıdı çevirip yazıcıya geri takın", "Arka yüzleri bas", "Vazgeç");
                if (devam && !kapandi) TopluBas(t, k, b, yazici, plan, sira + 1, nusha, katman, olcek);
                else { b.Dispose(); t.Atlanan++; t.Sira++; TopluSonraki(t); }
                return;
            }
            // The page count is read before b is disposed.
            int syf = b.Yerlesim.Sayfa;
            b.Dispose();
            // A print error ends the whole batch, unlike a preparation error, which skips only one
            // record.
            if (hata != null) { TopluBirak(t); Durum("Yazdırılamadı: " + KisaNeden(hata), Tasarim.ER); Bildir("Yazdırılamadı", KisaNeden(hata), null, true); Dugmeler(); HazirlikIste(); return; }
            // DurumuIsle records the record as printed with its copy count.
            t.Basilan++; t.Sayfa += syf; DurumuIsle(k, true, nusha);
            t.Sira++;
            TopluSonraki(t);
        }
        private void TopluBitir(TopluIs t)
        {
            // A PDF batch with at least one prepared print goes to TopluPdfYaz; every other ending
            // releases the batch here.
            if (t.Pdf && t.Baskilar.Count > 0) { TopluPdfYaz(t); return; }
            TopluBirak(t);
            string son = t.Atlanan > 0 ? " · " + t.Atlanan.ToString(CultureInfo.InvariantCulture) + AtlananMetni : "";
            // A PDF batch that reaches this point collected nothing, so it is reported as a
            // warning, like a print batch that printed nothing.
            if (t.Pdf || t.Basilan == 0)
            {
                Durum((t.Pdf ? "PDF kaydedilemedi: " : "Yazdırılamadı: ") + "basılacak kayıt yok" + son, Tasarim.WA);
                Bildir(t.Pdf ? "PDF kaydedilemedi" : "Yazdırılamadı", "Basılacak kayıt yok" + son, null, true);
            }
            else
            {
                // For example, 3 printed records, 7 pages and 1 skipped give "Yazdırıldı: 3 kayıt
                // · 7 sayfa · 1" followed by AtlananMetni, shown in the warning colour.
                string baski = t.Basilan.ToString(CultureInfo.InvariantCulture) + " kayıt · " + t.Sayfa.ToString(CultureInfo.InvariantCulture) + " sayfa";
                Durum("Yazdırıldı: " + baski + son, t.Atlanan > 0 ? Tasarim.WA : Tasarim.OK);
                Bildir(YazdirildiRozeti, baski + son, null, false);
            }
            Dugmeler(); HazirlikIste();
        }
        #endregion
    }
}
