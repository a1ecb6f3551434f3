namespace SeldeTor
{
    /// <summary>
    /// Satır eğimi ölçümünün sonucu.
    /// </summary>
    internal sealed class EgimOlcumu
    {
        public double Aci;
        public double Guven;
        public int Koyu;
        public bool Dikey;
        public bool Duzelt;
        /// <summary>
        /// Stays null unless the caller sets it; no default is assigned here.
        /// </summary>
        public string Neden;
    }
}
