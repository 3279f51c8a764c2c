using System;
using System.Text;

namespace IxbeTor.API
{
    /// <summary>
    /// The ICE block cipher (Information Concealment Engine, Matthew Kwan's published design):
    /// 64-bit blocks, level 0 ("Thin-ICE", 8 rounds, 8-byte key), level 1 (16 rounds, 8-byte key)
    /// and level n (16n rounds, 8n-byte key).
    /// </summary>
    public class IceKey
    {
        private int size;
        private int rounds;
        private int[][] keySchedule;

        private static int[][] spBox;

        private static readonly int[][] sMod = new int[][] {
            new int[] { 333, 313, 505, 369 },
            new int[] { 379, 375, 319, 391 },
            new int[] { 361, 445, 451, 397 },
            new int[] { 397, 425, 395, 505 } };

        private static readonly int[][] sXor = new int[][] {
            new int[] { 0x83, 0x85, 0x9b, 0xcd },
            new int[] { 0xcc, 0xa7, 0xad, 0x41 },
            new int[] { 0x4b, 0x2e, 0xd4, 0x33 },
            new int[] { 0xea, 0xcb, 0x2e, 0x04 } };

        private static readonly uint[] pBox = new uint[] {
            0x00000001, 0x00000080, 0x00000400, 0x00002000,
            0x00080000, 0x00200000, 0x01000000, 0x40000000,
            0x00000008, 0x00000020, 0x00000100, 0x00004000,
            0x00010000, 0x00800000, 0x04000000, 0x20000000,
            0x00000004, 0x00000010, 0x00000200, 0x00008000,
            0x00020000, 0x00400000, 0x08000000, 0x10000000,
            0x00000002, 0x00000040, 0x00000800, 0x00001000,
            0x00040000, 0x00100000, 0x02000000, 0x80000000 };

        private static readonly int[] keyRotation = new int[] { 0, 1, 2, 3, 2, 1, 3, 0, 1, 3, 2, 0, 3, 1, 0, 2 };

        public IceKey(int level)
        {
            if (spBox == null)
            {
                BuildSpBox();
            }

            if (level < 1)
            {
                size = 1;
                rounds = 8;
            }
            else
            {
                size = level;
                rounds = level * 16;
            }

            keySchedule = new int[rounds][];
            for (int i = 0; i < rounds; i++)
            {
                keySchedule[i] = new int[3];
            }
        }

        /// <summary>
        /// Multiplies a by b in the Galois field GF(2^8) modulo the polynomial m.
        /// </summary>
        private static int GaloisMultiply(int a, int b, int m)
        {
            int result = 0;
            while (b != 0)
            {
                if ((b & 1) != 0)
                {
                    result ^= a;
                }
                a <<= 1;
                b >>= 1;
                if (a >= 256)
                {
                    a ^= m;
                }
            }
            return result;
        }

        /// <summary>
        /// Raises b to the power 7 in GF(2^8) modulo m.
        /// </summary>
        private static int GaloisExp7(int b, int m)
        {
            if (b == 0)
            {
                return 0;
            }
            int x = GaloisMultiply(b, b, m);
            x = GaloisMultiply(b, x, m);
            x = GaloisMultiply(x, x, m);
            return GaloisMultiply(b, x, m);
        }

        private static int Permute32(uint x)
        {
            uint result = 0;
            int i = 0;
            while (x != 0)
            {
                if ((x & 1) != 0)
                {
                    result |= pBox[i];
                }
                i++;
                x >>= 1;
            }
            return (int)result;
        }

        /// <summary>
        /// Each S-box takes 10 bits: the outer two select the row, the inner eight the column.
        /// </summary>
        private static void BuildSpBox()
        {
            int[][] box = new int[4][];
            for (int s = 0; s < 4; s++)
            {
                box[s] = new int[1024];
            }

            for (int i = 0; i < 1024; i++)
            {
                int column = (i >> 1) & 0xff;
                int row = (i & 0x1) | ((i & 0x200) >> 8);

                for (int s = 0; s < 4; s++)
                {
                    uint x = (uint)GaloisExp7(column ^ sXor[s][row], sMod[s][row]) << (24 - s * 8);
                    box[s][i] = Permute32(x);
                }
            }
            spBox = box;
        }

        private static int RoundFunction(int p, int[] subkey)
        {
            uint up = (uint)p;
            int tl = (int)(((up >> 16) & 0x3ff) | (((up >> 14) | (up << 18)) & 0xffc00));
            int tr = (int)((up & 0x3ff) | ((up << 2) & 0xffc00));

            // The salt subkey swaps the bits of tl and tr where it is set.
            int al = subkey[2] & (tl ^ tr);
            int ar = al ^ tr;
            al ^= tl;

            al ^= subkey[0];
            ar ^= subkey[1];

            return spBox[0][al >> 10] | spBox[1][al & 0x3ff] | spBox[2][ar >> 10] | spBox[3][ar & 0x3ff];
        }

        /// <summary>
        /// Builds eight rounds, from n on, of the schedule out of the four 16-bit key words.
        /// </summary>
        private void BuildSchedule(int[] keyWords, int n, int rotationIndex)
        {
            for (int i = 0; i < 8; i++)
            {
                int rotation = keyRotation[rotationIndex + i];
                int[] subkey = keySchedule[n + i];

                subkey[0] = subkey[1] = subkey[2] = 0;

                for (int j = 0; j < 15; j++)
                {
                    int currentSubkey = j % 3;
                    for (int k = 0; k < 4; k++)
                    {
                        int word = keyWords[(rotation + k) & 3];
                        int bit = word & 1;

                        subkey[currentSubkey] = (subkey[currentSubkey] << 1) | bit;
                        keyWords[(rotation + k) & 3] = (word >> 1) | ((bit ^ 1) << 15);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the key: 8 key bytes for levels 0 and 1, 8 times the level for higher levels, one
        /// byte in each char.
        /// </summary>
        public void set(char[] key)
        {
            int[] keyWords = new int[4];

            if (rounds == 8)
            {
                for (int i = 0; i < 4; i++)
                {
                    keyWords[3 - i] = ((key[i * 2] & 0xff) << 8) | (key[i * 2 + 1] & 0xff);
                }
                BuildSchedule(keyWords, 0, 0);
                return;
            }

            for (int i = 0; i < size; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    keyWords[3 - j] = ((key[i * 8 + j * 2] & 0xff) << 8) | (key[i * 8 + j * 2 + 1] & 0xff);
                }
                BuildSchedule(keyWords, i * 8, 0);
                BuildSchedule(keyWords, rounds - 8 - i * 8, 8);
            }
        }

        public void encrypt(byte[] plaintext, byte[] ciphertext)
        {
            int l = 0, r = 0;
            for (int i = 0; i < 4; i++)
            {
                l |= plaintext[i] << (24 - i * 8);
                r |= plaintext[i + 4] << (24 - i * 8);
            }

            for (int i = 0; i < rounds; i += 2)
            {
                l ^= RoundFunction(r, keySchedule[i]);
                r ^= RoundFunction(l, keySchedule[i + 1]);
            }

            WriteBlock(r, l, ciphertext);
        }

        public void decrypt(byte[] ciphertext, byte[] plaintext)
        {
            int l = 0, r = 0;
            for (int i = 0; i < 4; i++)
            {
                l |= ciphertext[i] << (24 - i * 8);
                r |= ciphertext[i + 4] << (24 - i * 8);
            }

            for (int i = rounds - 1; i > 0; i -= 2)
            {
                l ^= RoundFunction(r, keySchedule[i]);
                r ^= RoundFunction(l, keySchedule[i - 1]);
            }

            WriteBlock(r, l, plaintext);
        }

        /// <summary>
        /// The halves come out swapped: the right half first, big-endian.
        /// </summary>
        private static void WriteBlock(int first, int second, byte[] block)
        {
            for (int i = 0; i < 4; i++)
            {
                block[i] = (byte)(first >> (24 - i * 8));
                block[i + 4] = (byte)(second >> (24 - i * 8));
            }
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes of text, zero-padded to whole blocks, and gives the result as
        /// lower-case hex digits.
        /// </summary>
        public char[] encString(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            byte[] encrypted = encBinary(data, data.Length);

            StringBuilder hex = new StringBuilder(encrypted.Length * 2);
            foreach (byte b in encrypted)
            {
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString().ToCharArray();
        }

        /// <summary>
        /// Encrypts the first size bytes of data, zero-padded to whole 8-byte blocks.
        /// </summary>
        public byte[] encBinary(byte[] data, int size)
        {
            byte[] result = new byte[(size + 7) / 8 * 8];
            Buffer.BlockCopy(data, 0, result, 0, size);

            byte[] block = new byte[8];
            for (int offset = 0; offset < result.Length; offset += 8)
            {
                Buffer.BlockCopy(result, offset, block, 0, 8);
                encrypt(block, block);
                Buffer.BlockCopy(block, 0, result, offset, 8);
            }
            return result;
        }
    }
}
