/*
 * Checks the codecs on their own: the IceKey block cipher against fixed vectors and its string and
 * binary padding, ALaw sample encoding, the Resample rate halving, and WaveFile writing and
 * reading. Bytes turns the hex strings into byte arrays, and Key widens each byte to a char
 * because IceKey.set takes a char array. Tone builds 16-bit sine waves and Peak measures them, so
 * the resampler is judged by how loud each tone still is after it passes through.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using IxbeTor.API;
using Xunit;

namespace IxbeTor.Tests
{
    public class CodecTests
    {
        private static byte[] Bytes(string hex)
        {
            // Each byte takes two hex digits, so a final odd digit is dropped: "0a1" gives the
            // single byte 0x0A.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        private static char[] Key(string hex)
        {
            // Each char holds one byte value, from 0 to 255.
            return Bytes(hex).Select(b => (char)b).ToArray();
        }

        [Theory]
        [InlineData(0, "deadbeef01234567", "dea6c730b748f56d")]
        [InlineData(1, "deadbeef01234567", "7d6a033399ffdc7f")]
        [InlineData(2, "00112233445566778899aabbccddeeff", "f930097ea1623745")]
        public void IceKeyMatchesThePublishedVectorsBothWays(int level, string key, string ciphertext)
        {
            IceKey ice = new IceKey(level);
            ice.set(Key(key));
            byte[] encrypted = new byte[8];
            byte[] decrypted = new byte[8];

            // One 8-byte block goes through encrypt and then back through decrypt with the same
            // key schedule, so the test checks both the vector and the round trip.
            ice.encrypt(Bytes("fedcba9876543210"), encrypted);
            ice.decrypt(encrypted, decrypted);

            Assert.Equal(Bytes(ciphertext), encrypted);
            Assert.Equal(Bytes("fedcba9876543210"), decrypted);
        }

        [Fact]
        public void IceKeyEncryptsStringsAndBinaryInZeroPaddedBlocks()
        {
            IceKey ice = new IceKey(1);
            ice.set(new GarsarioConfig().key);

            // "héllo, service" is 15 UTF-8 bytes because é takes two. That fills two 8-byte blocks
            // with one zero byte of padding, and at two hex digits per byte it gives 32
            // characters.
            string hex = new string(ice.encString("héllo, service"));
            Assert.Equal(32, hex.Length);
            Assert.Equal(hex.ToLowerInvariant(), hex);

            byte[] encrypted = Bytes(hex);
            byte[] block = new byte[8];
            MemoryStream plain = new MemoryStream();
            // Decrypting block by block rebuilds the padded plaintext, which is why the expected
            // string ends in "\0".
            for (int offset = 0; offset < encrypted.Length; offset += 8)
            {
                ice.decrypt(encrypted.Skip(offset).Take(8).ToArray(), block);
                plain.Write(block, 0, 8);
            }
            Assert.Equal("héllo, service\0", Encoding.UTF8.GetString(plain.ToArray()));

            byte[] data = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            // Only the first 9 of the 10 bytes are used. Nine bytes need two blocks, so 16 bytes
            // come back, and the second block holds byte 9 followed by seven zeros.
            byte[] binary = ice.encBinary(data, 9);
            Assert.Equal(16, binary.Length);
            ice.decrypt(binary.Skip(8).ToArray(), block);
            Assert.Equal(new byte[] { 9, 0, 0, 0, 0, 0, 0, 0 }, block);
        }

        [Theory]
        [InlineData(0, 0xD5)]
        [InlineData(-1, 0x55)]
        [InlineData(1000, 0xFA)]
        [InlineData(32767, 0xAA)]
        [InlineData(-32768, 0x2A)]
        public void ALawEncodesKnownValues(short sample, int expected)
        {
            // Covers zero, minus one, a middle value and both ends of the short range.
            Assert.Equal((byte)expected, ALaw.LinearToALawSample(sample));
        }

        private static byte[] Tone(double hertz, int sampleRate, int count, double amplitude)
        {
            // Two bytes per sample in BitConverter's byte order, the same order Peak reads back.
            byte[] pcm = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                short sample = (short)(amplitude * Math.Sin(2 * Math.PI * hertz * i / sampleRate));
                BitConverter.GetBytes(sample).CopyTo(pcm, i * 2);
            }
            return pcm;
        }

        private static int Peak(byte[] pcm, int fromSample)
        {
            int peak = 0;
            // Starts at byte fromSample * 2, so the first samples are left out of the measurement.
            for (int i = fromSample * 2; i < pcm.Length; i += 2)
            {
                peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(pcm, i)));
            }
            return peak;
        }

        [Fact]
        public void ResampleHalvesTheRateKeepingLowTonesAndCuttingHighOnes()
        {
            // 1600 samples at 16000 Hz are 3200 bytes. Halving the rate leaves 800 samples, or
            // 1600 bytes.
            byte[] low = Resample.DoResample(Tone(500, 16000, 1600, 10000));
            byte[] high = Resample.DoResample(Tone(6000, 16000, 1600, 10000));

            Assert.Equal(1600, low.Length);
            // A 500 Hz tone is well under the 4000 Hz limit of an 8000 Hz stream, so its amplitude
            // of 10000 must come through within ten percent. A 6000 Hz tone is above that limit
            // and must fall below 1000.
            Assert.InRange(Peak(low, 48), 9000, 11000);
            Assert.InRange(Peak(high, 48), 0, 1000);
            // An odd sample count: the last even position still gives an output sample.
            Assert.Equal(4, Resample.DoResample(new byte[6]).Length);
        }

        [Fact]
        public void WaveFileWritesTheALawHeaderThatTaggingSends()
        {
            byte[] alaw = new byte[] { 0xD5, 0x55, 0xAA, 0x2A };
            // The fields set below overwrite the format the constructor chose: tag 6, one byte per
            // sample and 8000 bytes a second.
            WaveFile.WaveHeader header = new WaveFile.WaveHeader(alaw.Length, 8000, true);
            header.format_tag = 6;
            header.block_align = 1;
            header.bits_per_sample = 8;
            header.avg_bytes_sec = 8000;

            byte[] file = WaveFile.WriteWaveFile(header, alaw).ToArray();

            // The header is 58 bytes: 12 for the RIFF header, 26 for a fmt chunk with its
            // extra-size field, 12 for the fact chunk and 8 for the data chunk header. The sound
            // starts right after it.
            Assert.Equal(58 + alaw.Length, file.Length);
            // The RIFF size field at offset 4 counts every byte after the first 8.
            Assert.Equal(file.Length - 8, BitConverter.ToInt32(file, 4));
            Assert.Equal(6, BitConverter.ToInt16(file, 20));
            Assert.Equal(8000, BitConverter.ToInt32(file, 24));
            Assert.Equal("fact", Encoding.ASCII.GetString(file, 38, 4));
            Assert.Equal("data", Encoding.ASCII.GetString(file, 50, 4));
            Assert.Equal(alaw, file.Skip(58).ToArray());

            WaveFile.WaveHeader read = new WaveFile.WaveHeader();
            // Reading the bytes back must return the same payload and fill in the header passed by
            // ref.
            Assert.Equal(alaw, WaveFile.ReadWaveFile(new MemoryStream(file), ref read));
            Assert.Equal(6, read.format_tag);
            Assert.Equal(alaw.Length, read.data_size);
        }
    }
}
