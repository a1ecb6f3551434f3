/*
 * Holds two public text fields, Metin and Tus, and has no behaviour.
 */
namespace SeldeTor
{
    public sealed class Parca { public string Metin, Tus; }
}
