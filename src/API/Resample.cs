using System;
using System.Windows;

namespace IxbeTor.API
{
    /// <summary>
    /// Halves the sample rate of 16-bit mono PCM by low-pass filtering with a 48-tap FIR and
    /// keeping every second output sample.
    /// </summary>
    public class Resample
    {
        // 31/8/2006: changer en static : forcement plus rapide
        private static int[] decimation_2_1_table32 = new int[]{
            -96367, 4648050, 7441152, -2615327, -12841581, 340338, 19381686, 3045681, 
            -27569876, -8142796, 37859688, 15677256, -50954316, -26771510, 68168352, 43481726, 
            -92304789, -70297764, 130418816, 119635611, -206029299, -243691033, 468956950, 1330748766, 
            1330748766, 468956950, -243691033, -206029299, 119635611, 130418816, -70297764, -92304789, 
            43481726, 68168352, -26771510, -50954316, 15677256, 37859688, -8142796, -27569876, 
            3045681, 19381686, 340338, -12841581, -2615327, 7441152, 4648050, -96367};

        private static short[] decimation_2_1_table16 = null;

        /// <summary>
        /// Keeps the top 16 bits of each 32-bit coefficient, so the sum of taps fits an int during
        /// accumulation.
        /// </summary>
        private static void BuildDecimateTable()
        {
            short[] table = new short[decimation_2_1_table32.Length];
            // An arithmetic shift keeps the sign; for example -96367 >> 16 gives -2.
            for (int i = 0; i < table.Length; i++) table[i] = (short)(decimation_2_1_table32[i] >> 16);
            // Published only once filled, so a concurrent first call never sees a partial table.
            decimation_2_1_table16 = table;
        }

        // Do the resampling. Convert to short, faster to manipulate
        public static byte[] DoResample(byte[] waveData)
        {
            // Built lazily on first call; concurrent first calls would both build the same table.
            if (decimation_2_1_table16 == null) BuildDecimateTable();

            // 31/8/2006: convert byte[] to short[]
            short[] wavedata_short = new short[waveData.Length / 2];
            // Reads little-endian pairs on this platform; a trailing odd byte is dropped.
            for (int i = 0; i < wavedata_short.Length; i++) wavedata_short[i] = BitConverter.ToInt16(waveData, i * 2);

            // One output sample for every even input position; for example 1000 input shorts give
            // 500 output shorts, and 3 give 2.
            short[] destdata = new short[(wavedata_short.Length + 1) / 2];
            short[] segment = new short[decimation_2_1_table16.Length];
            // Starts the filter history at silence so the first outputs ramp in from zero.
            for (int i = 1; i < decimation_2_1_table16.Length; i++) segment[i] = 0;  // debut du tableau 0

            for (int i = 0; i < wavedata_short.Length; i++)
            {
                // Slot 0 always holds the newest sample and higher slots hold older ones, so the
                // taps run newest-first.
                segment[0] = wavedata_short[i];  // inject du segment 
                // Only even input positions produce output, which is the 2:1 decimation.
                if (i % 2 == 0)  // Aurait pu faire en shortant le deux for return but devient casse bonbon. Devrait avoir un filter par block et non par ensemble du fichier
                {
                    int result = 0;
                    int sum = 0;
                    for (int j = 0; j < decimation_2_1_table16.Length; j++)
                    {
                        result += decimation_2_1_table16[j] * segment[j];
                        sum += decimation_2_1_table16[j];
                    }
                    // Dividing by the tap sum normalises the gain to about one, so a constant
                    // input stays near the same level.
                    destdata[i / 2] = (short)(result / sum);
                }
                // Shifts the history after the output so the next sample lands in slot 0.
                for (int j = decimation_2_1_table16.Length - 1; j > 0; j--)
                    segment[j] = segment[j - 1];
            }

            // 31/8/2006: convert short[] to byte[]
            byte[] destdata_byte = new byte[destdata.Length * 2];
            for (int i = 0; i < destdata.Length; i++)
            {
                // Writes the output back in the same byte order as BitConverter reads it.
                byte[] sampleBytes = BitConverter.GetBytes(destdata[i]);
                destdata_byte[i * 2] = sampleBytes[0];
                destdata_byte[i * 2 + 1] = sampleBytes[1];
            }
            return destdata_byte;
        }
    }
}
