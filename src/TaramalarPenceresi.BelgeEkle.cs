/*
 * Builds and runs the window's "add document" area: a button that opens a new-document menu, up to
 * three warning rows for missing list items (each with add and phone-capture buttons), a
 * capture-waiting row with a cancel button, and two context menus. Files reach the window through
 * the file dialog, the clipboard or drag-and-drop, and all of them pass through DosyalariAl.
 * DosyalariAl filters by extension and count, sends any batch containing a PDF to PdfIleAl, and
 * reads plain images into byte arrays for GoruntuleriAl. PdfIleAl renders PDF pages in a
 * background task and hands the results back through Don. BelgeEkleKur must run before
 * BelgeEkleDugmeleri refreshes this area. BelgeEkleKapat undoes its timer, menu and event
 * subscriptions, and the fields eksikler, cekler, cekGosterilen, isVar and kapandi carry the state
 * shared between these steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        /// <summary>
        /// Creates every control, menu, timer and event subscription of this area once. Each
        /// subscription that outlives the form is kept in a field so that BelgeEkleKapat can remove
        /// the same delegate instance later.
        /// </summary>
        private void BelgeEkleKur()
        {
            bBelgeEkle = Dugme("Belge ekle", DugmeBicimi.Ikincil);
            // Starts disabled; BelgeEkleDugmeleri enables it whenever isVar is false.
            bBelgeEkle.Enabled = false;
            bBelgeEkle.Click += delegate { YeniBelgeMenusu(bBelgeEkle); };
            sag.Controls.Add(bBelgeEkle);

            // Three rows are built in advance to match the cap of three that EksikHesapla applies;
            // rows with no current missing item stay hidden.
            for (int i = 0; i < 3; i++)
            {
                Panel satir = new Panel();
                satir.Visible = false;
                satir.BackColor = Tasarim.UYARIZEMIN;
                Label metin = Etiket("", 9.5f, Tasarim.WA, true);
                metin.AutoSize = false;
                metin.AutoEllipsis = true;
                metin.TextAlign = ContentAlignment.MiddleLeft;
                SkButon ekle = Dugme("Ekle", DugmeBicimi.Ikincil);
                ekle.Height = 28;
                SkButon cek = Dugme("Telefonla çek", DugmeBicimi.Ikincil);
                cek.Height = 28;
                // A for-loop variable is shared by all iterations, so the closures below capture
                // this per-iteration copy; capturing i would leave every row's buttons reading
                // index 3.
                int no = i;
                // The row exists even when the list holds fewer items, so the click is ignored
                // unless this index is still filled.
                ekle.Click += delegate { if (no < eksikler.Count) BelgeMenusu(eksikDugme[no], eksikler[no]); };
                cek.Click += delegate { if (no < eksikler.Count) EksiktenTelefonla(eksikler[no]); };
                satir.Controls.Add(metin);
                satir.Controls.Add(cek);
                satir.Controls.Add(ekle);
                satir.Resize += delegate { EksikSatirYerlesim(no); };
                eksikSatir[i] = satir;
                eksikYazi[i] = metin;
                eksikDugme[i] = ekle;
                eksikTelefon[i] = cek;
                sag.Controls.Add(satir);
            }
            // The capture-waiting row takes the place of the missing-item rows while a phone
            // capture is pending (see CekGorunum).
            cekSatir = new Panel();
            cekSatir.Visible = false;
            cekSatir.BackColor = Tasarim.CARD;
            cekYazi = Etiket("", 9.5f, Tasarim.TX2, true);
            cekYazi.AutoSize = false;
            cekYazi.TextAlign = ContentAlignment.MiddleLeft;
            cekVazgec = Dugme("Vazgeç", DugmeBicimi.Ikincil);
            cekVazgec.Height = 28;
            cekVazgec.Click += delegate { CekVazgec(); };
            cekSatir.Controls.Add(cekYazi);
            cekSatir.Controls.Add(cekVazgec);
            cekSatir.Resize += delegate { CekSatirYerlesim(); };
            sag.Controls.Add(cekSatir);

            // The menu for adding pages to the selected record; its handlers read menuOneri, which
            // BelgeMenusu sets just before it shows the menu.
            beMenu = new ContextMenuStrip();
            beMenu.Renderer = new MenuCubuguCizici();
            beMenu.BackColor = Tasarim.CARD;
            beMenu.ForeColor = Tasarim.TX;
            beMenu.Font = Tasarim.Metin(9.75f, false);
            beMenu.ShowImageMargin = false;
            ToolStripMenuItem mBos = MenuOgesi(BosSayfaMenuMetni, null);
            ToolStripMenuItem mTelefon = MenuOgesi("Telefonla çek", null);
            ToolStripMenuItem mBilgisayar = MenuOgesi("Bilgisayardan seç", "JPG, PNG, PDF");
            ToolStripMenuItem mTarama = MenuOgesi("Taramalardan ekle", "Başka bir kayıttan");
            ToolStripMenuItem mTarayici = MenuOgesi(TarayicidanMetni, null);
            ToolStripMenuItem mYapistir = MenuOgesi(YapistirMetni, "Ctrl+V");
            ToolStripMenuItem mBirak = new ToolStripMenuItem("Dosyayı pencereye sürükleyip bırakın.");
            mBirak.Enabled = false;
            mBos.Click += delegate { DuzSayfaEkle(); };
            // menuOneri is read at click time, so the handler gets the suggestion from the most
            // recent BelgeMenusu call, or whatever the field holds then.
            mTelefon.Click += delegate { TelefonlaCek(menuOneri); };
            mBilgisayar.Click += delegate { BilgisayardanSec(menuOneri); };
            mTarama.Click += delegate { TaramalardanEkle(); };
            mTarayici.Click += delegate { SayfaTarayicidan(menuOneri); };
            mYapistir.Click += delegate { Yapistir(menuOneri); };
            beMenu.Items.AddRange(new ToolStripItem[]
            {
                mBos, mTelefon, mBilgisayar, mTarama, mTarayici, mYapistir,
                new ToolStripSeparator(), mBirak
            });
            // Enabled states are recomputed each time the menu opens, so they follow the current
            // selection, scanner and clipboard state.
            beMenu.Opening += delegate
            {
                // A blank page is offered only while editing is open and the count of blank pages
                // is still below Sablon.EnCokSayfa.
                mBos.Enabled = DuzenlemeAcik() && duzSayfaSayisi < Sablon.EnCokSayfa;
                mTelefon.Enabled = !CekVar(liste.SeciliKayit);
                // Copying from other scans needs at least one record besides the selected one,
                // hence more than one entry in tum.
                mTarama.Enabled = tum.Count > 1;
                mTarayici.Enabled = !taraniyor;
                mTarayici.ShortcutKeyDisplayString = TarayiciIpucu();
                mYapistir.Enabled = PanodaGoruntuVar();
            };

            // The menu for starting a new document; it is shown by YeniBelgeMenusu from the main
            // button.
            yeniMenu = new ContextMenuStrip();
            yeniMenu.Renderer = new MenuCubuguCizici();
            yeniMenu.BackColor = Tasarim.CARD;
            yeniMenu.ForeColor = Tasarim.TX;
            yeniMenu.Font = Tasarim.Metin(9.75f, false);
            yeniMenu.ShowImageMargin = false;
            ToolStripMenuItem yBos = MenuOgesi(BosBelgeMenuMetni, BosBelgeIpucu);
            ToolStripMenuItem yTelefon = MenuOgesi("Telefonla çek", null);
            ToolStripMenuItem yBilgisayar = MenuOgesi("Bilgisayardan seç", "JPG, PNG, PDF");
            ToolStripMenuItem yTarama = MenuOgesi("Taramalardan ekle", KopyaIpucu);
            ToolStripMenuItem yTarayici = MenuOgesi(TarayicidanMetni, null);
            ToolStripMenuItem yTarayiciSec = MenuOgesi(TarayiciSecMetni, null);
            yBos.Click += delegate { YeniBos(); };
            yTelefon.Click += delegate { YeniTelefonla(); };
            yBilgisayar.Click += delegate { YeniBilgisayardan(); };
            yTarama.Click += delegate { YeniTaramalardan(); };
            yTarayici.Click += delegate { YeniTarayicidan(); };
            yTarayiciSec.Click += delegate { TarayiciSec(); };
            yeniMenu.Items.AddRange(new ToolStripItem[]
            {
                yBos, yTelefon, yBilgisayar, yTarama, yTarayici,
                new ToolStripSeparator(), yTarayiciSec
            });
            yeniMenu.Opening += delegate
            {
                yTelefon.Enabled = !YeniCekVar();
                // No record is selected as a source here, so a single existing scan is enough.
                yTarama.Enabled = tum.Count > 0;
                yTarayici.Enabled = !taraniyor;
                yTarayici.ShortcutKeyDisplayString = TarayiciIpucu();
            };
            // Wires drag-and-drop recursively, but only for controls already in the tree at this
            // call; controls added later get no drag handlers.
            SurukleBagla(this);

            hazirZaman = new Timer();
            // 600000 ms, so the ready lists are refreshed every ten minutes.
            hazirZaman.Interval = 600000;
            hazirZaman.Tick += delegate { HazirListeler.Tetikle(); };
            hazirZaman.Start();
            // Kept in a field because HazirListeler.Degisti is a static event; the handler must be
            // removed on close or the closed form stays reachable through it.
            hazirDegisti = delegate
            {
                // The closed check runs inside the action, because the form may close between the
                // event firing and the action running.
                Don(() => { if (!kapandi) Dugmeler(); }, () => { });
            };
            HazirListeler.Degisti += hazirDegisti;
            // Asks for an immediate refresh instead of waiting for the first ten-minute tick.
            HazirListeler.Tetikle();

            // Created here but not started; only its interval and tick handler are set.
            cekZaman = new Timer();
            cekZaman.Interval = CekDenetimMs;
            cekZaman.Tick += delegate { CekDenetle(); };

            // Each handler is stored before it is subscribed so the identical instance can be
            // removed in BelgeEkleKapat; a fresh lambda there would not match and would not
            // unsubscribe anything.
            cekMotoru = SablonMotoru;
            if (cekMotoru != null)
            {
                cekAcildiH = istek => Don(delegate { CekDurumu(istek, true); }, delegate { });
                cekYanitsizH = istek => Don(delegate { CekDurumu(istek, false); }, delegate { });
                cekGeldiH = (klasor, ad) => Don(delegate { TelefondanGeldi(klasor, ad); }, delegate { });
                cekYeniGeldiH = (istek, klasor, ad) => Don(delegate { YeniTelefondanGeldi(istek, klasor, ad); }, delegate { });
                cekMotoru.CekAcildi += cekAcildiH;
                cekMotoru.CekYanitsiz += cekYanitsizH;
                cekMotoru.CekGeldi += cekGeldiH;
                cekMotoru.CekYeniGeldi += cekYeniGeldiH;
            }
        }

        /// <summary>
        /// Releases everything BelgeEkleKur set up. Each field is nulled after release, so a second
        /// call finds nothing to do.
        /// </summary>
        private void BelgeEkleKapat()
        {
            if (hazirZaman != null) { hazirZaman.Stop(); hazirZaman.Dispose(); hazirZaman = null; }
            if (hazirDegisti != null) { HazirListeler.Degisti -= hazirDegisti; hazirDegisti = null; }
            if (beMenu != null) { beMenu.Dispose(); beMenu = null; }
            if (yeniMenu != null) { yeniMenu.Dispose(); yeniMenu = null; }
            if (cekZaman != null) { cekZaman.Stop(); cekZaman.Dispose(); cekZaman = null; }
            if (cekMotoru != null)
            {
                if (cekAcildiH != null) cekMotoru.CekAcildi -= cekAcildiH;
                if (cekYanitsizH != null) cekMotoru.CekYanitsiz -= cekYanitsizH;
                if (cekGeldiH != null) cekMotoru.CekGeldi -= cekGeldiH;
                if (cekYeniGeldiH != null) cekMotoru.CekYeniGeldi -= cekYeniGeldiH;
                cekAcildiH = null;
                cekYanitsizH = null;
                cekGeldiH = null;
                cekYeniGeldiH = null;
                cekMotoru = null;
            }
            // Clears pending captures, so GosterilenCek returns null from here on until entries
            // are added again.
            cekler.Clear();
        }

        /// <summary>
        /// The second argument appears right-aligned as hint text through ShortcutKeyDisplayString,
        /// not as a real shortcut; null shows nothing. Inside this method the name sag refers to
        /// this parameter, not to the panel field.
        /// </summary>
        private ToolStripMenuItem MenuOgesi(string metin, string sag)
        {
            return new ToolStripMenuItem(metin)
            {
                ShortcutKeyDisplayString = sag,
                ForeColor = Tasarim.TX,
                Padding = new Padding(4, 6, 4, 6)
            };
        }

        /// <summary>
        /// Refreshes button states, missing-item rows and the capture row for record k (null when
        /// nothing is selected). The flag p records whether anything affecting height changed, so
        /// SagYerlesim runs only when needed.
        /// </summary>
        private void BelgeEkleDugmeleri(TaramaKaydi k)
        {
            if (bBelgeEkle == null) return;
            bBelgeEkle.Enabled = !isVar;
            for (int i = 0; i < 3; i++)
            {
                if (eksikDugme[i] != null) eksikDugme[i].Enabled = !isVar;
                if (eksikTelefon[i] != null) eksikTelefon[i].Enabled = !isVar;
            }
            // A record whose refresh was postponed while work was running is handled now. The id
            // is moved to a local and the field is cleared first, so repeated calls before Don
            // runs do not queue it twice.
            if (tazelenecekKimlik != null && !isVar && !kapandi)
            {
                string tk = tazelenecekKimlik;
                tazelenecekKimlik = null;
                Don(delegate
                {
                    if (kapandi) return;
                    // Work started again before this action ran, so the id is put back to be
                    // retried on a later refresh.
                    if (isVar)
                    {
                        tazelenecekKimlik = tk;
                        return;
                    }
                    // The prepared preview belongs to this record, so it is released and its keys
                    // are cleared; HazirlikIste then prepares it afresh.
                    if (hazirKimlik == tk)
                    {
                        BaskiBirak();
                        hazirKimlik = null;
                        hazirFiltre = null;
                    }
                    HazirlikIste();
                    OnizlemeGuncelle();
                    Dugmeler();
                }, delegate { });
            }

            bool p = false;
            if (belgeEkleGorunur != (k != null))
            {
                belgeEkleGorunur = k != null;
                p = true;
            }
            int surum = HazirListeler.Surum;
            // Recomputes on a change of record or of the ready-list version. For example, the same
            // record with Surum going from 4 to 5 is recomputed, while the same record and version
            // reuse the previous result.
            if ((k != null ? k.Kimlik : null) != eksikKimlik || surum != eksikSurum)
            {
                EksikHesapla(k, surum);
                p = true;
            }
            // Picks the key of the capture to show: the record's folder if a capture is pending
            // for it, else the fixed key "*yeni-belge*" for a new-document capture, else null;
            // GosterilenCek looks this key up in cekler.
            string gk = CekVar(k) ? k.Klasor : YeniCekVar() ? "*yeni-belge*" : null;
            if (gk != cekGosterilen)
            {
                cekGosterilen = gk;
                p = true;
            }
            // Runs even when the key is unchanged, because the waiting text and colour of the same
            // capture can change.
            CekGorunum();
            if (p) SagYerlesim();
        }

        /// <summary>
        /// Stores the record id and version before reading, so a failed read is not retried on
        /// every refresh for the same record and version. A read error is swallowed and simply
        /// leaves no missing rows. At most three items are kept.
        /// </summary>
        private void EksikHesapla(TaramaKaydi k, int surum)
        {
            eksikKimlik = k != null ? k.Kimlik : null;
            eksikSurum = surum;
            eksikler.Clear();
            if (k != null && k.ListeAdi != null)
            {
                try
                {
                    TaramaIcerigi icerik = TaramaDeposu.BaslikOku(k.Klasor);
                    List<HazirListeOgesi> eksik = HazirListeler.Eksikler(HazirListeler.Bul(icerik.ListeId), icerik.Ogeler);
                    for (int i = 0; i < eksik.Count && i < 3; i++)
                    {
                        eksikler.Add(eksik[i]);
                    }
                }
                catch (Exception)
                {
                }
            }
            // Only the filled rows get new text; rows past eksikler.Count keep old text but stay
            // hidden through CekGorunum.
            for (int i = 0; i < eksikler.Count; i++)
            {
                eksikYazi[i].Text = "Eksik: " + eksikler[i].Ad;
                eksikSatir[i].AccessibleName = eksikYazi[i].Text;
                eksikDugme[i].AccessibleName = "Ekle: " + eksikler[i].Ad;
                eksikTelefon[i].AccessibleName = "Telefonla çek: " + eksikler[i].Ad;
            }
        }

        /// <summary>
        /// The capture row and the missing-item rows are mutually exclusive: while a capture is
        /// shown, every missing-item row is hidden.
        /// </summary>
        private void CekGorunum()
        {
            CekBekleme bekleme = GosterilenCek();
            if (cekSatir != null)
            {
                if (bekleme != null)
                {
                    cekYazi.Text = bekleme.Metin;
                    cekYazi.ForeColor = bekleme.Renk;
                    cekSatir.AccessibleName = bekleme.Metin;
                    cekVazgec.AccessibleName = "Vazgeç: " + bekleme.Ad;
                }
                cekSatir.Visible = bekleme != null;
            }
            for (int i = 0; i < 3; i++)
            {
                if (eksikSatir[i] != null) eksikSatir[i].Visible = bekleme == null && i < eksikler.Count;
            }
        }

        /// <summary>
        /// Returns null when no key is chosen or the key is no longer in cekler, for example after
        /// the capture ended and was removed.
        /// </summary>
        private CekBekleme GosterilenCek()
        {
            CekBekleme c;
            return cekGosterilen != null && cekler.TryGetValue(cekGosterilen, out c) ? c : null;
        }

        /// <summary>
        /// Lays out the capture row or the missing rows starting at y0 and returns the y where the
        /// next element goes. A row is 38 high when text and buttons fit on one line, otherwise 70.
        /// Example: w=300, text 150, buttons 60+100+6=166 gives 10+150+6+166+5=337 &gt; 300, so 70.
        /// Two 38-high rows from y0=100 end at 188, and the method returns 192; with no rows it
        /// returns y0 unchanged.
        /// </summary>
        private int EksikYerlesim(int x, int w, int y0)
        {
            int y = y0;
            if (cekSatir != null && GosterilenCek() != null)
            {
                cekSatir.Bounds = new Rectangle(x, y, w, MenuSatiriY);
                CekSatirYerlesim();
                return y + MenuSatiriY + 10;
            }
            for (int i = 0; i < 3 && i < eksikler.Count; i++)
            {
                if (eksikSatir[i] == null) continue;
                // Rows and their buttons are created together in BelgeEkleKur, so a present row
                // implies a present add button.
                int dugmeler = eksikDugme[i].Width + (eksikTelefon[i] != null ? eksikTelefon[i].Width + 6 : 0);
                int metinGenisligi = TextRenderer.MeasureText(eksikYazi[i].Text, eksikYazi[i].Font).Width;
                int h = 10 + metinGenisligi + 6 + dugmeler + 5 <= w ? 38 : 70;
                eksikSatir[i].Bounds = new Rectangle(x, y, w, h);
                EksikSatirYerlesim(i);
                y += h + 6;
            }
            return y == y0 ? y0 : y + 4;
        }

        /// <summary>
        /// Uses the same threshold as EksikYerlesim: at most 50 means one line, with the buttons
        /// centred and the text to their left. Otherwise the buttons sit 5 px from the bottom and
        /// the text takes the area above. With h=70 and 28-high buttons, dugmeY is 37 and the text
        /// is 37 high. Math.Max keeps the text width at least 10 when the row is narrow.
        /// </summary>
        private void EksikSatirYerlesim(int i)
        {
            Panel satir = eksikSatir[i];
            SkButon dugme = eksikDugme[i];
            SkButon telefon = eksikTelefon[i];
            Label metin = eksikYazi[i];
            if (satir == null || dugme == null || metin == null) return;
            int w = satir.ClientSize.Width;
            int h = satir.ClientSize.Height;
            bool tek = h <= 50;
            int dugmeY = tek ? (h - dugme.Height) / 2 : h - 5 - dugme.Height;
            dugme.Location = new Point(w - 5 - dugme.Width, dugmeY);
            int sonSol = dugme.Left;
            if (telefon != null)
            {
                telefon.Location = new Point(dugme.Left - 6 - telefon.Width, dugmeY);
                sonSol = telefon.Left;
            }
            metin.Bounds = tek
                ? new Rectangle(10, 0, Math.Max(10, sonSol - 16), h)
                : new Rectangle(10, 0, Math.Max(10, w - 20), dugmeY);
        }

        /// <summary>
        /// Cancel is pinned 5 px from the right edge; the text fills the space to its left with a 6
        /// px gap, because 16 is the 10 px left margin plus that gap.
        /// </summary>
        private void CekSatirYerlesim()
        {
            Panel satir = cekSatir;
            if (satir == null || cekVazgec == null || cekYazi == null) return;
            cekVazgec.Location = new Point(satir.ClientSize.Width - 5 - cekVazgec.Width, (satir.ClientSize.Height - cekVazgec.Height) / 2);
            cekYazi.Bounds = new Rectangle(10, 0, Math.Max(10, cekVazgec.Left - 16), satir.ClientSize.Height);
        }

        /// <summary>
        /// The shared precondition of every add path: the window is open, no work is running and a
        /// record is selected.
        /// </summary>
        private bool EklenebilirMi()
        {
            return !kapandi && !isVar && liste.SeciliKayit != null;
        }

        private void BelgeMenusu(Control c, HazirListeOgesi oneri)
        {
            if (!EklenebilirMi() || beMenu == null) return;
            menuOneri = oneri;
            // The menu opens 2 px below the control that asked for it.
            Tasarim.MenuGoster(beMenu, c, new Point(0, c.Height + 2));
        }

        /// <summary>
        /// True for an image, or for a file list holding at least one name with an accepted
        /// extension; only the extension is checked. Any clipboard exception counts as false.
        /// </summary>
        private static bool PanodaGoruntuVar()
        {
            try
            {
                if (Clipboard.ContainsImage()) return true;
                if (!Clipboard.ContainsFileDropList()) return false;
                foreach (string y in Clipboard.GetFileDropList())
                {
                    if (DosyaEklenebilirMi(y)) return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private static bool DosyaGoruntuMu(string yol)
        {
            // Null or empty paths become "" and fail the test; lowercasing makes the check
            // case-insensitive.
            string uzanti = string.IsNullOrEmpty(yol) ? "" : (Path.GetExtension(yol) ?? "").ToLowerInvariant();
            return uzanti == ".jpg" || uzanti == ".jpeg" || uzanti == ".png";
        }

        private static bool DosyaPdfMi(string yol)
        {
            return !string.IsNullOrEmpty(yol) && string.Equals(Path.GetExtension(yol), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        private static bool DosyaEklenebilirMi(string yol)
        {
            return DosyaGoruntuMu(yol) || DosyaPdfMi(yol);
        }

        /// <summary>
        /// Cancelling the dialog returns without any message. The dialog filter matches
        /// DosyaEklenebilirMi, and DosyalariAl checks the names again anyway.
        /// </summary>
        private void BilgisayardanSec(HazirListeOgesi oneri)
        {
            if (!EklenebilirMi()) return;
            List<string> yollar = new List<string>();
            using (OpenFileDialog g = new OpenFileDialog())
            {
                g.Title = "Bilgisayardan seç";
                g.Filter = "Görüntü ya da PDF (JPG, PNG, PDF)|*.jpg;*.jpeg;*.png;*.pdf";
                g.Multiselect = true;
                g.CheckFileExists = true;
                if (g.ShowDialog(this) != DialogResult.OK) return;
                yollar.AddRange(g.FileNames);
            }
            DosyalariAl(yollar, oneri);
        }

        /// <summary>
        /// A clipboard image takes priority over a file list. The image is re-encoded as PNG bytes.
        /// Any clipboard exception reports its reason and stops; with neither an image nor a file
        /// list, a warning is shown.
        /// </summary>
        private void Yapistir(HazirListeOgesi oneri)
        {
            if (!EklenebilirMi()) return;
            byte[] goruntu = null;
            List<string> dosyalar = null;
            try
            {
                if (Clipboard.ContainsImage())
                {
                    using (Image g = Clipboard.GetImage())
                    using (MemoryStream bt = new MemoryStream())
                    {
                        // If the clipboard yields no image, goruntu stays null and the method ends
                        // with the "no image" message.
                        if (g != null)
                        {
                            g.Save(bt, ImageFormat.Png);
                            goruntu = bt.ToArray();
                        }
                    }
                }
                else if (Clipboard.ContainsFileDropList())
                {
                    dosyalar = new List<string>();
                    foreach (string y in Clipboard.GetFileDropList()) dosyalar.Add(y);
                }
            }
            catch (Exception r)
            {
                Durum("Yapıştırılamadı: " + KisaNeden(r), Tasarim.ER);
                return;
            }
            if (goruntu != null)
            {
                // Passes false and null for the last two arguments, as the plain-image path in
                // DosyalariAl does; only the multi-file PDF path passes true with its page set.
                GoruntuleriAl(new List<byte[]> { goruntu }, "Panodaki görüntü", oneri, false, null);
                return;
            }
            if (dosyalar != null)
            {
                DosyalariAl(dosyalar, oneri);
                return;
            }
            Durum("Panoda görüntü yok.", Tasarim.WA);
        }

        private void SurukleBagla(Control c)
        {
            // Sürükleme olayları alt denetimlerden forma ulaşmadığı için her denetime ayrı bağlanır.
            c.AllowDrop = true;
            c.DragEnter += SurukleGir;
            c.DragDrop += SurukleBirak;
            foreach (Control alt in c.Controls) SurukleBagla(alt);
        }

        private void SurukleGir(object s, DragEventArgs e)
        {
            // The effect is reset first, so anything not accepted below shows the no-drop cursor.
            e.Effect = DragDropEffects.None;
            if (!EklenebilirMi()) return;
            string[] yollar = e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
            // One acceptable file is enough to allow the drop; the others are filtered out later
            // in DosyalariAl.
            if (yollar != null && Array.Exists(yollar, DosyaEklenebilirMi)) e.Effect = DragDropEffects.Copy;
        }

        private void SurukleBirak(object s, DragEventArgs e)
        {
            string[] yollar = e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
            if (yollar == null) return;
            List<string> liste = new List<string>(yollar);
            // Processing is deferred so the DragDrop handler returns at once and the drop source
            // is not held while files are read. Dropped files carry no suggestion, so null is
            // passed.
            BeginInvoke((MethodInvoker)delegate { DosyalariAl(liste, null); });
        }

        /// <summary>
        /// Files with other extensions are dropped silently as long as one acceptable file remains.
        /// More than 50 rejects the whole batch. If any PDF is present, the entire batch, images
        /// included, goes to PdfIleAl. Otherwise each file is size-checked and read, and one
        /// failure abandons the whole batch.
        /// </summary>
        private void DosyalariAl(List<string> yollar, HazirListeOgesi oneri)
        {
            if (!EklenebilirMi()) return;
            List<string> dosyalar = new List<string>();
            foreach (string yol in yollar)
            {
                if (DosyaEklenebilirMi(yol)) dosyalar.Add(yol);
            }
            if (dosyalar.Count == 0)
            {
                Durum("Yalnız JPG, PNG ya da PDF eklenebilir.", Tasarim.WA);
                return;
            }
            // This counts files, not pages; PDFs can expand into more images, so PdfSayfalari
            // checks the limit of 50 again after rendering.
            if (dosyalar.Count > 50)
            {
                Durum("En çok " + 50 + " görüntü eklenebilir.", Tasarim.WA);
                return;
            }
            if (dosyalar.Exists(DosyaPdfMi))
            {
                PdfIleAl(dosyalar, oneri);
                return;
            }
            List<byte[]> veriler = new List<byte[]>();
            try
            {
                foreach (string yol in dosyalar)
                {
                    if (new FileInfo(yol).Length > DosyaEnCokBayt) throw new IOException(Path.GetFileName(yol) + " çok büyük");
                    veriler.Add(File.ReadAllBytes(yol));
                }
            }
            catch (Exception r)
            {
                Durum("Dosya okunamadı: " + KisaNeden(r), Tasarim.ER);
                return;
            }
            // The source label is the file name for one file, and otherwise the count, for example
            // "3 görüntü".
            GoruntuleriAl(veriler, dosyalar.Count == 1 ? Path.GetFileName(dosyalar[0]) : dosyalar.Count + " görüntü", oneri, false, null);
        }

        private void PdfIleAl(List<string> yollar, HazirListeOgesi oneri)
        {
            // DosyalariAl sends a batch here only if it holds a PDF, so a single path is that PDF
            // and it takes the separate single-file route.
            if (yollar.Count == 1)
            {
                PdfTekBekleme(yollar[0], oneri, false);
                return;
            }
            // Only one multi-file PDF job runs at a time; a second request just repeats the status
            // message.
            if (pdfIsliyor)
            {
                Durum(PdfAciliyor, Tasarim.TX2);
                return;
            }
            // Remembers the record selected at start, so the results can be discarded if the
            // selection changes before rendering ends.
            TaramaKaydi k = liste.SeciliKayit;
            string kaynakAdi = yollar.Count == 1 ? Path.GetFileName(yollar[0]) : yollar.Count + " dosya";
            pdfIsliyor = true;
            Durum(PdfAciliyor, Tasarim.TX2);
            // PdfOkumaBasla returns the progress callback that the background work reports to,
            // with the file name, pages read and total pages.
            Action<string, int, int> ilerleme = PdfOkumaBasla(yollar);
            Task.Run(delegate
            {
                List<byte[]> veriler;
                HashSet<byte[]> hazirlar;
                string hata, uyari;
                Color renk;
                // PdfVazgecildiMi is polled before each file and passed on to the page renderer,
                // so cancelling stops the job between files or pages.
                PdfSayfalari(yollar, ilerleme, PdfVazgecildiMi, out veriler, out hazirlar, out hata, out uyari, out renk);
                Don(delegate
                {
                    // The busy flag is cleared before the closed and cancelled checks, so it
                    // cannot stay set after any outcome.
                    pdfIsliyor = false;
                    if (kapandi) return;
                    if (pdfVazgecildi) return;
                    IsKartiKapat();
                    if (hata != null)
                    {
                        isKartiBaslik = null;
                        Durum(hata, renk);
                        return;
                    }
                    // The compare is by reference against the record captured at start; if another
                    // record is now selected, the pages are discarded and the status is cleared.
                    if (liste.SeciliKayit != k)
                    {
                        isKartiBaslik = null;
                        Durum("", Tasarim.TX2);
                        return;
                    }
                    Durum(uyari ?? "", uyari != null ? Tasarim.WA : Tasarim.TX2);
                    // hazirlar holds the JPEG arrays rendered from PDF pages; a HashSet of byte
                    // arrays compares by reference, so only those exact arrays count as members,
                    // and bytes read from image files do not.
                    GoruntuleriAl(veriler, kaynakAdi, oneri, true, hazirlar);
                }, delegate { });
            });
        }

        /// <summary>
        /// Runs off the UI thread and changes no form state, reporting only through callbacks and
        /// out parameters. Images and PDF pages are appended in path order. renk stays ER for every
        /// error except the count limit, which uses WA.
        /// </summary>
        private static void PdfSayfalari(List<string> yollar, Action<string, int, int> ilerleme, Func<bool> iptal, out List<byte[]> veriler, out HashSet<byte[]> hazirlar, out string hata, out string uyari, out Color renk)
        {
            veriler = new List<byte[]>();
            hazirlar = new HashSet<byte[]>();
            hata = null;
            uyari = null;
            renk = Tasarim.ER;
            try
            {
                foreach (string yol in yollar)
                {
                    if (iptal != null && iptal()) { hata = "Vazgeçildi."; break; }
                    bool pdfMi = DosyaPdfMi(yol);
                    // Each file is checked against the limit for its type, PDF or image, before it
                    // is read into memory.
                    if (new FileInfo(yol).Length > (pdfMi ? PdfOkuyucu.DosyaEnCokBayt : DosyaEnCokBayt)) throw new IOException(Path.GetFileName(yol) + " çok büyük");
                    byte[] veri = File.ReadAllBytes(yol);
                    if (!pdfMi) veriler.Add(veri);
                    else
                    {
                        Action<int, int> sayfaIlerleme = null;
                        if (ilerleme != null)
                        {
                            string dosya = Path.GetFileName(yol);
                            // The file name is captured per PDF, so each progress report names the
                            // file being rendered.
                            sayfaIlerleme = (okunan, toplam) => ilerleme(dosya, okunan, toplam);
                        }
                        string pdfUyari;
                        List<byte[]> okunanlar = PdfOkuyucu.SayfalariJpeg(veri, PdfOkuyucu.EnCokSayfa, YkFotoEnCok, sayfaIlerleme, iptal, out pdfUyari);
                        // A null page list means rendering failed, and pdfUyari then carries the
                        // error text; the remaining files are skipped.
                        if (okunanlar == null) { hata = pdfUyari; break; }
                        // A later warning overwrites an earlier one, so only the last PDF's
                        // warning reaches the status line.
                        if (pdfUyari != null) uyari = pdfUyari;
                        veriler.AddRange(okunanlar);
                        foreach (byte[] ok in okunanlar) hazirlar.Add(ok);
                    }
                }
                // The count is checked after expansion; for example, two PDFs of 30 pages each
                // give 60 images and are rejected with a warning colour.
                if (hata == null && veriler.Count > 50)
                {
                    hata = "En çok " + 50 + " görüntü eklenebilir.";
                    renk = Tasarim.WA;
                }
            }
            catch (Exception r)
            {
                hata = "Dosya okunamadı: " + KisaNeden(r);
            }
        }
    }
}
