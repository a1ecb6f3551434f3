using System;
using System.Threading;

namespace SeldeTor {
    // Saklama süresi > 0 iken TaramaDeposu.Temizle'yi periyodik olarak çalıştırır ve
    // silinen kayıt sayısını bildirir.
    internal static class OtomatikSilme {
        private static System.Threading.Timer zamanlayici;
        private static int calisiyor;
        private static readonly TimeSpan IlkGecikme = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan Aralik = TimeSpan.FromHours(1);
        private static readonly object kilit = new object();
        internal static event Action<int> Silindi;
        // Saklama=0 (sonsuza dek) veya kok boşsa HİÇBİR ŞEY silinmez.
        // `simdiUtc` testlerde taklit edilebilir.
        internal static int Calistir(Ayarlar a, string kok, DateTime simdiUtc) {
            if (a == null || a.SaklamaGun <= 0 || string.IsNullOrEmpty(kok)) return 0;
            return TaramaDeposu.Temizle(kok, a.SaklamaGun, simdiUtc);
        }

        // 1 dk sonra ilk tur + sonra 1 saatte bir. Yeniden çağrılınca eski
        // zamanlayıcı kapatılıp yenisi kurulur.
        internal static void Baslat(Ayarlar a, string kok, Action<int> silindi) {
            if (a == null || string.IsNullOrEmpty(kok)) return;
            lock (kilit) {
                // Kapat takes no lock itself, so it is called only while kilit is held.
                Kapat();
                // The first round runs one minute after each Baslat call, so calling it again
                // pushes the next round back.
                zamanlayici = new Timer(_ => Tur(a, kok, silindi), null, IlkGecikme, Aralik);
            }
        }
        internal static void SimdiCalistir(Ayarlar a, string kok) {
            if (a == null || string.IsNullOrEmpty(kok)) return;
            // No callback is passed, so a manual run reports deletions only through the Silindi
            // event.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => Tur(a, kok, null));
        }
        internal static void Durdur() {
            lock (kilit) Kapat();
        }

        private static void Kapat() {
            if (zamanlayici == null) return;
            try { zamanlayici.Dispose(); } catch (Exception) { }
            zamanlayici = null;
        }
        private static void Tur(Ayarlar a, string kok, Action<int> silindi) {
            // The flag is shared with SimdiCalistir, and a skipped call is dropped, not queued.
            if (System.Threading.Interlocked.Exchange(ref calisiyor, 1) == 1) return; // üst üste gelen tur yok
            try {
                int n = Calistir(a, kok, DateTime.UtcNow);
                // A round that deletes nothing raises no notification.
                if (n <= 0) return;
                if (silindi != null) silindi(n);
                // Reading into a local keeps an unsubscribe after the null check from causing a
                // null call.
                Action<int> h = Silindi;
                if (h != null) h(n);
            } catch (Exception) {
                // Hata yok sayılır, sonraki tur yine çalışır.
            } finally { System.Threading.Interlocked.Exchange(ref calisiyor, 0); }
        }
    }
}
