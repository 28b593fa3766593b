/*
 * Holds a colour as four byte channels, and a generic pair of two public, writable fields.
 */
namespace EvteTia
{
    public struct Color4
    {
        public byte r, g, b, a;
    }

    public class Pair<T1, T2>
    {
        public T1 Item1;
        public T2 Item2;

        public Pair(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }
    }
}
