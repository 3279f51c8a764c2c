/*
 * Builds and parses in-memory RIFF/WAVE files as a header struct plus raw sample bytes.
 * WriteWaveFile lays a WaveHeader out as RIFF, WAVE, an 18-byte fmt chunk, an optional fact chunk
 * and the data chunk. ReadWaveFile walks that same layout from the stream's current position,
 * filling a header passed by ref and returning the data bytes. Any change to the write order has
 * to be mirrored in the read order, because neither side searches for chunks by name beyond an
 * optional fact.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace IxbeTor.API
{
    public static class WaveFile
    {
        /// <summary>
        /// A value type, so ReadWaveFile takes it by ref to hand parsed fields back, and TagHelper
        /// edits the format fields of its own copy after construction.
        /// </summary>
        public struct WaveHeader
        {
            /// <summary>
            /// RIFF chunk size: every byte of the file after this field, so the file length is this
            /// value plus 8.
            /// </summary>
            public System.Int32 size;
            public System.Int16 format_tag;
            public System.Int16 channels;
            public System.Int16 block_align;
            public System.Int16 bits_per_sample;
            /// <summary>
            /// ReadWaveFile skips this many bytes minus the 16 fixed fmt bytes; the default 18
            /// matches the 2-byte zero extension that WriteWaveFile writes.
            /// </summary>
            public System.Int32 format_length;
            public System.Int32 sample_rate;
            public System.Int32 avg_bytes_sec;
            public System.Int32 data_size;
            /// <summary>
            /// Controls only whether WriteWaveFile emits a fact chunk; ReadWaveFile never sets it.
            /// </summary>
            public bool compressed;

            /// <summary>
            /// Defaults describe 16-bit mono PCM; callers override the format fields for other
            /// encodings. size is data plus 50 bytes of header after the size field, or 38 without
            /// the fact chunk that only compressed files carry.
            /// </summary>
            public WaveHeader( int _size, int _sampleRate, bool _compressed )
            {
                // For a 1000-byte payload: 4 (WAVE) + 8 + 18 (fmt) + 8 (data header) = 38, giving
                // 1038; the 12-byte fact chunk raises it to 1050.
                size = _size + ( _compressed ? 50 : 38 );
                format_tag = 1;
                channels = 1;
                block_align = 2;
                bits_per_sample = 16;
                format_length = 18; // Length of format data as listed above
                sample_rate = _sampleRate;
                // Two bytes per frame for 16-bit mono, so 8000 Hz gives 16000.
                avg_bytes_sec = _sampleRate * 2;
                data_size = _size;
                compressed = _compressed;
            }
        }

        /// <summary>
        /// Reads the fields in the order WriteWaveFile writes them, skipping the fmt extension and
        /// a fact chunk. The stream is always closed; null means not RIFF/WAVE.
        /// </summary>
        public static byte[] ReadWaveFile( MemoryStream ms, ref WaveHeader header )
        {
            if ( ms.CanRead )
            {
                byte[] arr = new byte[4];
                ms.Read( arr, 0, 4 );
                // The four bytes are decoded as text and compared with the chunk tags; a stream
                // that is too short leaves stale or zero bytes and fails the comparison.
                string ChunkID = System.Text.Encoding.UTF8.GetString( arr, 0, 4 );

                if ( ChunkID == "RIFF" )
                {
                    ms.Read( arr, 0, 4 );
                    header.size = System.BitConverter.ToInt32( arr, 0 );
                    ms.Read( arr, 0, 4 );
                    ChunkID = System.Text.Encoding.UTF8.GetString( arr, 0, 4 );

                    if ( ChunkID == "WAVE" )
                    {
                        // This fmt id is read but not compared; the fixed fmt fields are assumed
                        // to follow immediately.
                        ms.Read( arr, 0, 4 );
                        ChunkID = System.Text.Encoding.UTF8.GetString( arr, 0, 4 );

                        ms.Read( arr, 0, 4 );
                        header.format_length = System.BitConverter.ToInt32( arr, 0 );
                        ms.Read( arr, 0, 2 );
                        header.format_tag = System.BitConverter.ToInt16( arr, 0 );
                        ms.Read( arr, 0, 2 );
                        header.channels = System.BitConverter.ToInt16( arr, 0 );
                        ms.Read( arr, 0, 4 );
                        header.sample_rate = System.BitConverter.ToInt32( arr, 0 );
                        ms.Read( arr, 0, 4 );
                        header.avg_bytes_sec = System.BitConverter.ToInt32( arr, 0 );
                        ms.Read( arr, 0, 2 );
                        header.block_align = System.BitConverter.ToInt16( arr, 0 );
                        ms.Read( arr, 0, 2 );
                        header.bits_per_sample = System.BitConverter.ToInt16( arr, 0 );
                        // With format_length 18 this skips the 2-byte extension, so the next read
                        // lands on the following chunk id.
                        ms.Seek( header.format_length - 16, SeekOrigin.Current );
                        ms.Read( arr, 0, 4 );
                        ChunkID = System.Text.Encoding.UTF8.GetString( arr, 0, 4 );
                        // A fact chunk is stepped over by its own length field (4 when
                        // WriteWaveFile made it), and the id after it is read.
                        if ( ChunkID == "fact" )
                        {
                            ms.Read( arr, 0, 4 );
                            ms.Seek( System.BitConverter.ToInt32( arr, 0 ), SeekOrigin.Current );
                            ms.Read( arr, 0, 4 );
                            ChunkID = System.Text.Encoding.UTF8.GetString( arr, 0, 4 );
                        }

                        // The four bytes after the last chunk id read are taken as the data
                        // length, whatever that id was.
                        ms.Read( arr, 0, 4 );
                        header.data_size = System.BitConverter.ToInt32( arr, 0 );

                        // The array is sized from the file's own length field; a length of zero
                        // yields an empty array.
                        byte[] data = new byte[header.data_size];
                        ms.Read( data, 0, header.data_size );

                        ms.Close();

                        return data;
                    }
                    else
                    {
                        ms.Close();
                    }
                }
                else
                {
                    ms.Close();
                }
            }
            else
            {
                ms.Close();
            }

            return null;
        }

        /// <summary>
        /// Returns a new stream left positioned at its end; callers read it through ToArray, or
        /// GetBuffer together with Length, not from the current position.
        /// </summary>
        public static MemoryStream WriteWaveFile( WaveHeader header, byte[] waveData )
        {
            MemoryStream ms = new MemoryStream();

            if ( ms.CanWrite )
            {
                ms.Write( System.Text.Encoding.UTF8.GetBytes( "RIFF" ), 0, 4 );
                // header.size is written as given and not recomputed, so the header must have been
                // built for this same payload length.
                ms.Write( System.BitConverter.GetBytes( header.size ), 0, 4 );
                ms.Write( System.Text.Encoding.UTF8.GetBytes( "WAVE" ), 0, 4 );

                ms.Write( System.Text.Encoding.UTF8.GetBytes( "fmt " ), 0, 4 );
                ms.Write( System.BitConverter.GetBytes( header.format_length ), 0, 4 );
                ms.Write( System.BitConverter.GetBytes( header.format_tag ), 0, 2 );
                ms.Write( System.BitConverter.GetBytes( header.channels ), 0, 2 );
                ms.Write( System.BitConverter.GetBytes( header.sample_rate ), 0, 4 );
                ms.Write( System.BitConverter.GetBytes( header.avg_bytes_sec ), 0, 4 );
                ms.Write( System.BitConverter.GetBytes( header.block_align ), 0, 2 );
                ms.Write( System.BitConverter.GetBytes( header.bits_per_sample ), 0, 2 );
                // A zero extension size makes the fmt body the 18 bytes the default format_length
                // promises.
                ms.Write( System.BitConverter.GetBytes((short)0 ), 0, 2 );
                if ( header.compressed )
                {
                    ms.Write( System.Text.Encoding.UTF8.GetBytes( "fact" ), 0, 4 );
                    ms.Write( System.BitConverter.GetBytes( 4 ), 0, 4 );
                    // The fact value is the payload byte count, which equals the sample count only
                    // for one byte per sample, as with the A-law data TagHelper writes.
                    ms.Write( System.BitConverter.GetBytes( waveData.Length ), 0, 4 );
                }

                ms.Write( System.Text.Encoding.UTF8.GetBytes( "data" ), 0, 4 );
                // The data length comes from waveData itself, not from header.data_size.
                ms.Write( System.BitConverter.GetBytes( waveData.Length ), 0, 4 );
                ms.Write( waveData, 0, waveData.Length );
            }

            return ms;
        }
    }
}
