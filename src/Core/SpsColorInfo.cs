/*
 * Finds the first sequence parameter set in an Annex-B H.264 packet and reads the stream's colour
 * matrix and sample range from its VUI. FromPacket locates NAL units by start code and hands the
 * SPS body to ParseSps. ParseSps walks every field ahead of the VUI with a BitReader, skipping
 * most of them, so that the colour bits are read from the right position. Any truncation or
 * malformed Exp-Golomb code inside the parse throws, and FromPacket turns that into a Found=false
 * result.
 */
namespace ZenbeLix.Core;

/// <summary>
/// Color signalling pulled straight out of an H.264 SPS: the only place the encoder says which
/// colour matrix it picked and whether it emitted limited or full range samples. <c>Found=false</c>
/// is a valid answer — it just means no SPS could be read, and the caller has to
/// decide what the picture most plausibly is instead.
/// </summary>
public readonly record struct SpsColorInfo(bool Found, int MatrixCoefficients, bool FullRange)
{
    /// <summary>
    /// Scans an Annex-B access unit for the first SPS NAL and reads its VUI colour description.
    /// Tolerates 3- and 4-byte start codes and emulation-prevention bytes, so it's safe to run
    /// against whatever the decoder handed us.
    /// </summary>
    public static SpsColorInfo FromPacket(ReadOnlySpan<byte> packet)
    {
        int i = 0;

        // Only the three-byte 00 00 01 pattern is matched. A four-byte code's extra leading zero
        // is stepped over one byte at a time, so both forms land on the same payload offset.
        while (i + 3 < packet.Length)
        {
            if (packet[i] != 0 || packet[i + 1] != 0 || packet[i + 2] != 1)
            {
                i++;
                continue;
            }

            int payload = i + 3;
            // The next start code, or the end of the packet, bounds the current NAL unit.
            int next = FindNextStartCode(packet, payload);

            // The low five bits of the NAL header byte hold the unit type.
            if (payload < packet.Length && (packet[payload] & 0x1F) == 7)  // SPS
            {
                // The slice drops the one-byte NAL header. Any exception from the slice or the
                // parse, such as running off the end of a short SPS, becomes the default value
                // with Found=false.
                try { return ParseSps(packet.Slice(payload + 1, next - payload - 1)); }
                catch { return default; }
            }

            // Scanning resumes at the payload, so NAL units that are not an SPS are passed over
            // and the search goes on to the next start code.
            i = payload;
        }

        // With no SPS in the packet, the default is returned: Found=false, matrix 0, limited
        // range.
        return default;
    }

    /// <summary>
    /// Returns the offset of the first zero of either start-code form, so the leading zero of a
    /// four-byte code is not counted as part of the previous NAL. Returns data.Length when there is
    /// no further start code.
    /// </summary>
    private static int FindNextStartCode(ReadOnlySpan<byte> data, int from)
    {
        for (int j = from; j + 2 < data.Length; j++)
        {
            if (data[j] != 0 || data[j + 1] != 0)
                continue;
            if (data[j + 2] == 1 || (j + 3 < data.Length && data[j + 2] == 0 && data[j + 3] == 1))
                return j;
        }
        return data.Length;
    }

    /// <summary>
    /// Walks the SPS fields up to the VUI and reads its colour description. High profiles carry
    /// an extension block with chroma format and bit depth ahead of the VUI, which is skipped.
    /// </summary>
    private static SpsColorInfo ParseSps(ReadOnlySpan<byte> nalPayload)
    {
        var r = new BitReader(nalPayload);

        // profile_idc decides whether the chroma and bit-depth extension block is present.
        int profile = (int)r.Bits(8);
        r.Bits(8);              // constraint set flags + reserved
        r.Bits(8);              // level_idc
        r.Ue();                 // seq_parameter_set_id

        bool highProfile = profile is 100 or 110 or 122 or 244 or 44 or 83 or 86 or 118 or 128 or 138 or 139 or 134 or 135;
        if (highProfile)
        {
            int chromaFormat = r.Ue();
            if (chromaFormat == 3)
                r.Bits(1);      // separate_colour_plane_flag
            r.Ue();             // bit_depth_luma_minus8
            r.Ue();             // bit_depth_chroma_minus8
            r.Bits(1);          // qpprime_y_zero_transform_bypass_flag

            if (r.Bits(1) == 1) // seq_scaling_matrix_present_flag — rare, but must be skipped correctly
            {
                // 4:4:4 content (chroma format 3) carries 12 lists instead of 8. The first six are
                // 4x4 lists with 16 entries, and the rest are 8x8 lists with 64 entries.
                int lists = chromaFormat != 3 ? 8 : 12;
                for (int k = 0; k < lists; k++)
                {
                    if (r.Bits(1) == 1)
                        SkipScalingList(ref r, k < 6 ? 16 : 64);
                }
            }
        }

        r.Ue();                 // log2_max_frame_num_minus4
        // Type 0 carries one extra field, type 1 carries offsets plus a cycle of deltas, and any
        // other type carries nothing here.
        int pocType = r.Ue();
        if (pocType == 0)
        {
            r.Ue();
        }
        else if (pocType == 1)
        {
            r.Bits(1);
            r.Se();
            r.Se();
            int cycle = r.Ue();
            // The loop stops after at most 256 entries, so a corrupt cycle count cannot make it
            // run for an unbounded time.
            for (int k = 0; k < cycle && k < 256; k++)
                r.Se();
        }

        r.Ue();                 // max_num_ref_frames
        r.Bits(1);              // gaps_in_frame_num_value_allowed_flag
        r.Ue();                 // pic_width_in_mbs_minus1
        r.Ue();                 // pic_height_in_map_units_minus1

        int frameMbs = (int)r.Bits(1);
        if (frameMbs == 0)
            r.Bits(1);          // mb_adaptive_frame_field_flag
        r.Bits(1);              // direct_8x8_inference_flag

        if (r.Bits(1) == 1)     // frame_cropping_flag
        {
            // Left, right, top and bottom crop offsets.
            r.Ue(); r.Ue(); r.Ue(); r.Ue();
        }

        if (r.Bits(1) == 0)     // vui_parameters_present_flag
            return new SpsColorInfo(true, 2, false);   // no VUI → spec default: unspecified / limited

        if (r.Bits(1) == 1)     // aspect_ratio_info_present_flag
        {
            if (r.Bits(8) == 255)   // EXTENDED_SAR
            {
                r.Bits(16);
                r.Bits(16);
            }
        }
        if (r.Bits(1) == 1)     // overscan_info_present_flag
            r.Bits(1);

        // These values are kept when the video signal type or the colour description is absent.
        int matrix = 2;
        bool fullRange = false;

        if (r.Bits(1) == 1)     // video_signal_type_present_flag
        {
            r.Bits(3);          // video_format
            fullRange = r.Bits(1) == 1;

            if (r.Bits(1) == 1)     // colour_description_present_flag
            {
                r.Bits(8);          // colour_primaries
                r.Bits(8);          // transfer_characteristics
                // matrix_coefficients is the only colour-description field the caller receives.
                matrix = (int)r.Bits(8);
            }
        }

        return new SpsColorInfo(true, matrix, fullRange);
    }

    /// <summary>
    /// scaling_list() walk (§7.3.2.1.1.1) just to keep bit alignment; the values themselves are
    /// not used for anything here.
    /// </summary>
    private static void SkipScalingList(ref BitReader r, int size)
    {
        // Each step adds a signed delta modulo 256. For example, last=8 and delta=-8 give next=0,
        // and once next is 0 no further deltas are read, so the rest of the list repeats last.
        int last = 8, next = 8;
        for (int j = 0; j < size; j++)
        {
            if (next != 0)
                next = (last + r.Se() + 256) % 256;
            last = next == 0 ? last : next;
        }
    }

    /// <summary>
    /// MSB-first bit cursor with H.264's two wrinkles folded in: Exp-Golomb coding and the
    /// emulation-prevention bytes (0x03 inserted after two zero bytes) that keep 0x000003
    /// impossible inside RBSP.
    /// </summary>
    private ref struct BitReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _bytePos;
        private int _bitPos;          // 0..7, MSB first within the current byte
        /// <summary>
        /// Counts completed zero bytes so that an emulation-prevention byte can be recognised when
        /// the cursor reaches it.
        /// </summary>
        private int _zeros;           // consecutive zero bytes before the current one

        public BitReader(ReadOnlySpan<byte> data)
        {
            _data = data;
            _bytePos = 0;
            _bitPos = 0;
            _zeros = 0;
        }

        private uint Bit()
        {
            // The check happens only at a byte boundary. For 00 00 03 01, the 03 is skipped after
            // the two zero bytes and reading continues at 01.
            if (_bitPos == 0 && _bytePos < _data.Length && _zeros >= 2 && _data[_bytePos] == 0x03)
            {
                _bytePos++;
                _zeros = 0;
            }

            // Running past the end throws rather than returning zeros, so a truncated SPS cannot
            // yield made-up colour values.
            if (_bytePos >= _data.Length)
                throw new IndexOutOfRangeException();

            byte b = _data[_bytePos];
            int bit = (b >> (7 - _bitPos)) & 1;
            _bitPos++;
            if (_bitPos == 8)
            {
                // The zero-byte count changes only once a whole byte has been consumed.
                _zeros = b == 0 ? _zeros + 1 : 0;
                _bitPos = 0;
                _bytePos++;
            }
            return (uint)bit;
        }

        public uint Bits(int count)
        {
            uint v = 0;
            // Reads bits most significant first, so Bits(8) on 0x64 returns 100.
            for (int i = 0; i < count; i++)
                v = (v << 1) | Bit();
            return v;
        }

        public int Ue()
        {
            int zeros = 0;
            // Counts the leading zeros of the Exp-Golomb prefix. More than 31 would not fit an int
            // result, so the code is rejected.
            while (Bit() == 0)
            {
                zeros++;
                if (zeros > 31)
                    throw new FormatException();
            }
            if (zeros == 0)
                return 0;
            // For the bits 00111 there are two leading zeros, then Bits(2)=3, giving (1<<2)-1+3 =
            // 6.
            return (1 << zeros) - 1 + (int)Bits(zeros);
        }

        public int Se()
        {
            int code = Ue();
            // Odd codes map to positive values and even codes to negative ones: code 5 gives 3,
            // code 6 gives -3, and code 0 gives 0.
            return (code & 1) == 1 ? (code + 1) / 2 : -(code / 2);
        }
    }
}
