/*
 * Opens the crop panel over the viewer for the selected record and routes its events back to the
 * window. Crop requests from goruntuleyici and cagri both reach KirpmaAc, which only switches tool
 * when a panel is already open.
 */
using System;
using System.Windows.Forms;

namespace SeldeTor
{
    internal sealed partial class TaramalarPenceresi : Form
    {
        private bool KirpmaAcik
        {
            get { return goruntuleyici != null && goruntuleyici.Kirp != null; }
        }

        private void KirpmaKur()
        {
            goruntuleyici.KirpVar = true;
            goruntuleyici.KirpIstendi += KirpmaAc;
            cagri.KirpIstendi += KirpmaAc;
            // BeginInvoke needs a window handle, so the automatic crop start is queued once the
            // handle exists.
            HandleCreated += (s, e) => BeginInvoke((MethodInvoker)(() =>
            {
                if (!kapandi) MakasKendiliginden(liste.SeciliKayit);
            }));
        }

        private void KirpmaAc(string arac)
        {
            if (KirpmaAcik) { goruntuleyici.Kirp.AracBas(arac); return; }
            if (YerindeKirp(arac)) return;
            TaramaKaydi r = liste.SeciliKayit;
            if (r == null || kapandi) return;
            // While isVar is set, opening is refused with a retry hint.
            if (isVar)
            {
                Durum("Önizleme hazırlanıyor. Birkaç saniye sonra yeniden deneyin.", Tasarim.WA);
                return;
            }
            if (mdAcik) MetinDuzenleyiciKapat();
            MakasPaneli makas = null;
            Cursor = Cursors.WaitCursor;
            try { makas = new MakasPaneli(KopyaCikti.Oku(r.Klasor), arac); }
            catch (Exception x) { Durum(KirpmaAcilamadiMetni + KisaNeden(x), Tasarim.ER); }
            finally { Cursor = Cursors.Default; }
            if (makas == null) return;
            kirpmaKlasor = r.Klasor;
            makasKapatilan = null;
            // sonCumle stays null until the panel is shown, so Degisti events raised before then
            // do not write the status line.
            string sonCumle = null;
            makas.Degisti += delegate
            {
                // Events from a panel that is no longer the viewer's current crop panel are
                // ignored.
                if (kapandi || !ReferenceEquals(goruntuleyici.Kirp, makas)) return;
                if (kisayolOnceki != null) YkKisayolYaz(makas.AracKisayollari);
                if (sonCumle != null && makas.AracCumlesi != sonCumle)
                {
                    sonCumle = makas.AracCumlesi;
                    Durum(sonCumle, Tasarim.TX2);
                }
                YardimYenile();
                KatmanlarYenile();
            };
            makas.Uygulandi += delegate { KirpmaUygula(makas); };
            makas.Vazgecildi += delegate
            {
                // makasKapatilan records whose crop was cancelled before the panel closes.
                makasKapatilan = r.Kimlik;
                KirpmaKapat(null);
            };
            cagri.Visible = false;
            ortaMetin.Visible = false;
            goruntuleyici.Visible = true;
            goruntuleyici.KirpAc(makas);
            YardimYenile();
            // The earlier shortcut text is saved only once, so the crop panel's own text never
            // overwrites it.
            if (kisayolOnceki == null) kisayolOnceki = lKisayol.Text;
            YkKisayolYaz(makas.AracKisayollari);
            Durum(makas.AracCumlesi, Tasarim.TX2);
            sonCumle = makas.AracCumlesi;
            Dugmeler();
            KatmanlarYenile();
        }
    }
}
