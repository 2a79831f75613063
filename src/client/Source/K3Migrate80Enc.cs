/*
 * Holds one 36-byte table and two more tables of 40 and 39 bytes in shared static fields.
 */
namespace PelraLio
{
    static class K3Migrate80Enc
    {
        public static readonly byte[] BASE = new byte[36];

        public static readonly byte[][] MIRRORS = new byte[][]
        {
            new byte[40],
            new byte[39]
        };
    }
}
