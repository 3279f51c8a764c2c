namespace IxbeTor.API
{
    /// <summary>
    /// ITU-T G.711 A-law companding of 16-bit linear samples to 8 bits.
    /// </summary>
    public static class ALaw
    {
        // The largest 13-bit magnitude of each of the eight segments.
        private static readonly int[] segmentEnds = new int[] { 0x1F, 0x3F, 0x7F, 0xFF, 0x1FF, 0x3FF, 0x7FF, 0xFFF };

        public static byte LinearToALawSample(short sample)
        {
            // A-law works on 13 bits; the sign bit is set for positive values, and even bits are
            // inverted on the line (the 0x55 mask).
            int value = sample >> 3;
            int mask;
            if (value >= 0)
            {
                mask = 0xD5;
            }
            else
            {
                mask = 0x55;
                value = -value - 1;
            }

            int segment = 0;
            while (segment < 8 && value > segmentEnds[segment])
            {
                segment++;
            }

            if (segment >= 8)
            {
                return (byte)(0x7F ^ mask);
            }

            int compressed = segment << 4;
            if (segment < 2)
            {
                compressed |= (value >> 1) & 0x0F;
            }
            else
            {
                compressed |= (value >> segment) & 0x0F;
            }
            return (byte)(compressed ^ mask);
        }
    }
}
