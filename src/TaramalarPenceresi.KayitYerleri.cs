/*
 * Keeps each record's layout settings on disk and runs the save-location slots in the side panel.
 * DuzenOku registers a record's folder, merges the stored KayitDuzeni into the in-memory
 * dictionaries and keeps the stored JSON as a baseline. After that, each timer tick marks the
 * selected and previously watched records dirty, rebuilds their JSON with DuzenTopla and writes
 * only what differs from the baseline. DuzenKaliciKapat stops the timer and forces every known
 * record through the same write. The slot part builds the buttons, lays them out, mirrors the
 * selected slot from ayarlar and saves each settings change at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>
        /// A null id is ignored. Once the window has closed no tick will flush the mark, so it is
        /// written immediately.
        /// </summary>
        private void DuzenKirli(string kimlik)
        {
            if (kimlik == null) return;
            duzenKirli.Add(kimlik);
            if (kapandi) DuzenKirlileriYaz();
        }

        private void DuzenOku(TaramaKaydi k)
        {
            // Each record is read once. Known ids, records without an id or folder, and calls
            // after closing return early. The first call creates the single shared write timer.
            if (k == null || k.Kimlik == null || k.Klasor == null || kapandi || duzenKlasoru.ContainsKey(k.Kimlik)) return;
            if (duzenZamanlayici == null)
            {
                duzenZamanlayici = new System.Windows.Forms.Timer();
                duzenZamanlayici.Interval = DuzenYazmaAraligiMs;
                duzenZamanlayici.Tick += (s, e) => DuzenTik();
                duzenZamanlayici.Start();
            }
            duzenKlasoru[k.Kimlik] = k.Klasor;
            KayitDuzeni d = KayitDuzeni.Oku(k.Klasor);
            string imza = null;
            // With no stored layout the baseline stays null. Any collected JSON then differs from
            // it, so such a record gets a file on its first flush.
            if (d != null) { imza = KayitDuzeni.Json(d); DuzenYerlestir(k.Kimlik, d); }
            // Disk neyse taban odur: ilk kirlilik döngüsü, siz bir şey
            // değiştirmeden diske kocaman JSON yazmaz.
            duzenDiskte[k.Kimlik] = imza;
        }

        /// <summary>
        /// Stored values fill only ids the dictionaries do not hold yet, so values already set in
        /// memory win over the file. Empty removed-sets and filter maps are not copied in.
        /// </summary>
        private void DuzenYerlestir(string kimlik, KayitDuzeni d)
        {
            if (d.SablonSecildi) { lock (kayitSablonu) { if (!kayitSablonu.ContainsKey(kimlik)) kayitSablonu[kimlik] = d.SablonId; } }
            if (d.Yerlesim != null) { lock (kayitYerlesimi) { if (!kayitYerlesimi.ContainsKey(kimlik)) kayitYerlesimi[kimlik] = d.Yerlesim; } }
            // The lock on kayitOgeFiltreleri also guards kayitCikarilan, both here and in
            // DuzenTopla.
            lock (kayitOgeFiltreleri)
            {
                if (d.Cikarilan.Count > 0 && !kayitCikarilan.ContainsKey(kimlik)) kayitCikarilan[kimlik] = new HashSet<int>(d.Cikarilan);
                if (d.OgeFiltreleri.Count > 0 && !kayitOgeFiltreleri.ContainsKey(kimlik))
                    kayitOgeFiltreleri[kimlik] = new Dictionary<int, string>(d.OgeFiltreleri);
            }
            if (d.Yazilar != null && !kayitYazilari.ContainsKey(kimlik)) kayitYazilari[kimlik] = d.Yazilar;
            if (d.TemizleKapali) temizlemeKapali.Add(kimlik);
        }

        /// <summary>
        /// Builds a fresh KayitDuzeni from the in-memory state. Removed ids and filters are copied
        /// into its own collections, while Yazilar is the same list object held in kayitYazilari.
        /// </summary>
        private KayitDuzeni DuzenTopla(string kimlik)
        {
            KayitDuzeni d = new KayitDuzeni();
            long sablon;
            bool secili;
            lock (kayitSablonu) secili = kayitSablonu.TryGetValue(kimlik, out sablon);
            d.SablonSecildi = secili;
            d.SablonId = secili ? sablon : 0;
            lock (kayitYerlesimi) kayitYerlesimi.TryGetValue(kimlik, out d.Yerlesim);
            lock (kayitOgeFiltreleri)
            {
                HashSet<int> kes;
                if (kayitCikarilan.TryGetValue(kimlik, out kes) && kes != null) d.Cikarilan.UnionWith(kes);
                Dictionary<int, string> ek;
                if (kayitOgeFiltreleri.TryGetValue(kimlik, out ek) && ek != null)
                    foreach (KeyValuePair<int, string> p in ek) d.OgeFiltreleri[p.Key] = p.Value;
            }
            List<BaskiYazisi> yz;
            if (kayitYazilari.TryGetValue(kimlik, out yz)) d.Yazilar = yz;
            d.TemizleKapali = temizlemeKapali.Contains(kimlik);
            return d;
        }

        /// <summary>
        /// Marking both the current and the previously watched id means a record is still flushed
        /// on the tick after the user switches away from it.
        /// </summary>
        private void DuzenTik()
        {
            if (kapandi) return;
            TaramaKaydi secili = liste.SeciliKayit;
            string kimlik = secili != null ? secili.Kimlik : null;
            DuzenKirli(kimlik);
            DuzenKirli(duzenIzlenen);
            duzenIzlenen = kimlik;
            DuzenKirlileriYaz();
        }

        private void DuzenKirlileriYaz()
        {
            if (duzenKirli.Count == 0) return;
            // The loop runs over a copy because entries are removed from duzenKirli inside it.
            foreach (string k in new List<string>(duzenKirli))
            {
                string klasor;
                // Ids with no known folder cannot be written and are dropped.
                if (!duzenKlasoru.TryGetValue(k, out klasor)) { duzenKirli.Remove(k); continue; }
                string gelen = KayitDuzeni.Json(DuzenTopla(k));
                string onceki;
                duzenDiskte.TryGetValue(k, out onceki);
                // Unchanged JSON counts as written, so the same file is not rewritten on every
                // tick.
                if (gelen == onceki) { duzenKirli.Remove(k); continue; }
                // A failed write leaves the id dirty and the baseline unchanged, so the next tick
                // or the final flush tries again.
                try { KayitDuzeni.Yaz(klasor, gelen); duzenDiskte[k] = gelen; duzenKirli.Remove(k); } catch (Exception) { }
            }
        }

        private void DuzenHepsiniYaz()
        {
            foreach (string k in duzenKlasoru.Keys) duzenKirli.Add(k);
            DuzenKirlileriYaz();
        }

        /// <summary>
        /// Stops and releases the timer, then writes every known record whether or not it was
        /// marked dirty.
        /// </summary>
        private void DuzenKaliciKapat()
        {
            if (duzenZamanlayici != null) { duzenZamanlayici.Stop(); duzenZamanlayici.Dispose(); duzenZamanlayici = null; }
            DuzenHepsiniYaz();
        }

        private void KayitYerleriKur()
        {
            lKayitYeri = Etiket("Kayıt yeri", 9f, Tasarim.MU, false);
            lKayitYeri.AutoSize = false;
            lKayitYeri.TextAlign = ContentAlignment.MiddleLeft;
            bKayitYerleri = new SkButon[Ayarlar.KayitYeriSayisi];
            for (int i = 0; i < bKayitYerleri.Length; i++)
            {
                // The loop index is copied so each button's handlers capture their own slot number
                // and not the shared loop variable.
                int yuva = i;
                SkButon d = Dugme((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), DugmeBicimi.Ikincil);
                d.Font = Tasarim.Metin(9.25f, true);
                d.AccessibleName = "Kayıt yeri " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                d.Click += (s, e) => KayitYeriTikla(yuva);
                // Right-click opens the slot menu. For slot 0 nothing appears, because
                // KayitYeriMenusu returns early.
                d.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) KayitYeriMenusu(yuva); };
                bKayitYerleri[i] = d;
            }
            lKayitYeriYol = Etiket("", 8.5f, Tasarim.MU, false);
            lKayitYeriYol.AutoSize = false;
            lKayitYeriYol.AutoEllipsis = true;
            lKayitYeriYol.TextAlign = ContentAlignment.MiddleLeft;
            bKayitKlasorAc = Dugme("Klasörü aç", DugmeBicimi.Ikincil);
            bKayitKlasorAc.Font = Tasarim.Metin(9.25f, true);
            bKayitKlasorAc.Click += (s, e) => KayitYeriKlasorunuAc();
            cKaydedinceAc = new CheckBox();
            cKaydedinceAc.Text = "Kaydedince aç";
            cKaydedinceAc.Checked = ayarlar.KaydedinceAc;
            cKaydedinceAc.ForeColor = Tasarim.TX2;
            cKaydedinceAc.BackColor = Tasarim.BG;
            cKaydedinceAc.Font = Tasarim.Metin(9f, false);
            cKaydedinceAc.UseMnemonic = false;
            cKaydedinceAc.Cursor = Cursors.Hand;
            cKaydedinceAc.CheckedChanged += (s, e) =>
            {
                // The handler skips when the setting already matches, so an unchanged value causes
                // no settings save.
                if (ayarlar.KaydedinceAc == cKaydedinceAc.Checked) return;
                ayarlar.KaydedinceAc = cKaydedinceAc.Checked;
                KayitYeriAyarSakla();
            };
            kayitYeriMenu = new ContextMenuStrip();
            kayitYeriMenu.Renderer = new MenuCubuguCizici();
            if (ipucu == null) ipucu = new ToolTip();
            sag.Controls.Add(lKayitYeri);
            sag.Controls.AddRange(bKayitYerleri);
            sag.Controls.Add(lKayitYeriYol);
            sag.Controls.Add(bKayitKlasorAc);
            sag.Controls.Add(cKaydedinceAc);
            KayitYeriGoster();
        }

        /// <summary>
        /// Returns the y where the next control can start. The slot group is adet buttons, each 30
        /// wide with 6 between them; 4 slots give 4*30 + 3*6 = 138.
        /// </summary>
        private int KayitYeriYerlesim(int x, int w, int y)
        {
            if (bKayitYerleri == null) return y;
            int adet = bKayitYerleri.Length;
            int yuvaGrubu = adet * 30 + (adet - 1) * 6;
            Size en = TextRenderer.MeasureText(lKayitYeri.Text, lKayitYeri.Font);
            int etiketEn = en.Width + 8;
            // Dar panelde yuvalar etikete değmesin: etiket kendi satırına geçer.
            int sag;
            // If the label text plus the slots fit the width, the label sits left of the
            // right-aligned slots in one 28-high row. Otherwise the label takes an 18-high row and
            // the slots start at x below it.
            if (etiketEn + yuvaGrubu <= w)
            {
                lKayitYeri.Bounds = new Rectangle(x, y, w - yuvaGrubu, 28);
                sag = x + w - yuvaGrubu;
            }
            else
            {
                lKayitYeri.Bounds = new Rectangle(x, y, w, 18);
                y += 20;
                sag = x;
            }
            for (int i = 0; i < adet; i++)
                bKayitYerleri[i].Bounds = new Rectangle(sag + i * 36, y, 30, 28);
            y += 34;
            // The open-folder button is its text width plus 24, capped at half the width. The path
            // label takes the rest minus an 8 gap and never goes below zero.
            int dugmeEn = Math.Min(w / 2, TextRenderer.MeasureText(bKayitKlasorAc.Text, bKayitKlasorAc.Font).Width + 24);
            lKayitYeriYol.Bounds = new Rectangle(x, y, Math.Max(0, w - dugmeEn - 8), 28);
            bKayitKlasorAc.Bounds = new Rectangle(x + w - dugmeEn, y, dugmeEn, 28);
            return y + 28 + 10;
        }

        private int KaydedinceAcYerlesim(int x, int w, int y)
        {
            if (cKaydedinceAc == null) return y;
            // The checkbox starts 2 above y and is 24 high; the next row starts 4 below its
            // bottom.
            cKaydedinceAc.Bounds = new Rectangle(x, y - 2, w, 24);
            return y + 24 + 4;
        }

        /// <summary>
        /// Returns null when no record is selected or when resolving its list folder throws.
        /// </summary>
        private string SeciliListeKlasoru()
        {
            TaramaKaydi k = liste != null ? liste.SeciliKayit : null;
            if (k == null) return null;
            try { return ayarlar.ListeKlasoru(ListeNo(k), KayitListeAdi(k)); } catch (Exception) { return null; }
        }

        private void KayitYeriGoster()
        {
            if (bKayitYerleri == null) return;
            int secili = ayarlar.KayitYeriSecili;
            string listeKl = SeciliListeKlasoru();
            string anlik = ayarlar.KayitKlasoru(listeKl);
            // The signature covers the selected slot, the list folder and every slot path. When it
            // is unchanged, the refresh stops here.
            string imza = secili + "|" + (listeKl ?? "") + "|" + string.Join("|", ayarlar.KayitYerleri ?? new string[0]);
            if (imza == kayitYeriImza) return;
            kayitYeriImza = imza;
            for (int i = 0; i < bKayitYerleri.Length; i++)
            {
                SkButon d = bKayitYerleri[i];
                // Slot 0 always stands for the selected record's list folder; the other slots read
                // their path from settings.
                string yol = i == 0 ? listeKl : ayarlar.KayitYeri(i);
                DugmeBicimi bicim = i == secili ? DugmeBicimi.Birincil : DugmeBicimi.Ikincil;
                // Empty non-zero slots show muted text. A button is invalidated only when its
                // style or colour actually changed.
                Color yazi = (i == 0 || yol != null) ? Tasarim.TX : Tasarim.MU;
                if (d.Bicim != bicim || d.ForeColor != yazi) { d.Bicim = bicim; d.ForeColor = yazi; d.Invalidate(); }
                string ipucu = (i == 0 ? "Liste klasörü" + (yol != null ? ": " + yol : "") : (yol ?? "Boş yuva · tıklayınca klasör seçilir"));
                if (this.ipucu != null) this.ipucu.SetToolTip(d, ipucu);
                d.AccessibleDescription = ipucu;
            }
            lKayitYeriYol.Text = anlik != null ? KisaYol(anlik) : "Liste klasörü";
            if (this.ipucu != null) this.ipucu.SetToolTip(lKayitYeriYol, anlik ?? "");
            // The open-folder button is disabled when no current save folder resolves.
            bKayitKlasorAc.Enabled = anlik != null;
        }

        private void KayitYeriTikla(int yuva)
        {
            // Picking an empty non-zero slot first asks for a folder, and cancelling leaves the
            // selection unchanged. Slot 0 needs no folder.
            if (yuva > 0 && ayarlar.KayitYeri(yuva) == null && !KayitYeriDegistir(yuva)) return;
            ayarlar.KayitYeriSecili = yuva;
            KayitYeriAyarSakla();
            KayitYeriGoster();
        }

        private bool KayitYeriDegistir(int yuva)
        {
            // Slot 0 and indices outside the slot count cannot be changed.
            if (yuva <= 0 || yuva >= Ayarlar.KayitYeriSayisi) return false;
            string yol;
            using (FolderBrowserDialog fb = new FolderBrowserDialog())
            {
                fb.Description = "Kayıt yeri " + (yuva + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " için klasör seçin.";
                fb.ShowNewFolderButton = true;
                // The dialog starts at the slot's folder, or else the list folder, but only if
                // that folder exists. Errors while checking are ignored.
                string mevcut = ayarlar.KayitYeri(yuva) ?? SeciliListeKlasoru();
                try { if (mevcut != null && Directory.Exists(mevcut)) fb.SelectedPath = mevcut; } catch (Exception) { }
                if (fb.ShowDialog(this) != DialogResult.OK) return false;
                yol = Ayarlar.KayitYeriYolu(fb.SelectedPath);
            }
            // A null result from Ayarlar.KayitYeriYolu ends here without touching settings.
            if (yol == null) return false;
            ayarlar.KayitYeriAyarla(yuva, yol);
            KayitYeriAyarSakla();
            KayitYeriGoster();
            return true;
        }

        private void KayitYeriMenusu(int yuva)
        {
            // The items are rebuilt on each open, so the clear item's enabled state matches the
            // slot as it is now.
            if (yuva <= 0 || kayitYeriMenu == null) return;
            kayitYeriMenu.Items.Clear();
            ToolStripMenuItem degistir = MenuOgesi("Klasörü değiştir…", null);
            degistir.Click += (s, e) => KayitYeriDegistir(yuva);
            ToolStripMenuItem bosalt = MenuOgesi("Yuvayı boşalt", null);
            bosalt.Enabled = ayarlar.KayitYeri(yuva) != null;
            bosalt.Click += (s, e) =>
            {
                ayarlar.KayitYeriAyarla(yuva, null);
                KayitYeriAyarSakla();
                KayitYeriGoster();
            };
            kayitYeriMenu.Items.Add(degistir);
            kayitYeriMenu.Items.Add(bosalt);
            SkButon d = bKayitYerleri[yuva];
            Tasarim.MenuGoster(kayitYeriMenu, d, new Point(0, d.Height));
        }

        private void KayitYeriKlasorunuAc()
        {
            string klasor = ayarlar.KayitKlasoru(SeciliListeKlasoru());
            if (klasor == null) return;
            try
            {
                // The folder is created first so explorer can open a path that did not exist yet.
                // Any failure goes to the status line.
                Directory.CreateDirectory(klasor);
                Process p = Process.Start("explorer.exe", "\"" + klasor + "\"");
                if (p != null) p.Dispose();
            }
            catch (Exception x)
            {
                Durum("Klasör açılamadı: " + KisaNeden(x), Tasarim.ER);
            }
        }

        private void KaydedinceAcIste(string yol)
        {
            // The saved file is opened with its associated program only when the setting is on.
            // Failures are ignored.
            if (!ayarlar.KaydedinceAc || string.IsNullOrEmpty(yol)) return;
            try
            {
                Process p = Process.Start(yol);
                if (p != null) p.Dispose();
            }
            catch (Exception)
            {
            }
        }

        private void KayitYeriAyarSakla()
        {
            // Save failures are swallowed, so the in-memory change stays even if it was not
            // written.
            try { ayarlar.Kaydet(); } catch (Exception) { }
        }
    }
}
