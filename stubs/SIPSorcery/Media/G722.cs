// Stand-in for SIPSorcery's G.722 codec, written from ITU-T G.722 (64 kbit/s, mode 1):
// a 24-tap QMF splits 16 kHz audio into two 8 kHz sub-bands, coded by 6-bit and 2-bit ADPCM.
namespace SIPSorcery.Media;

internal sealed class G722Codec
{
    private static readonly int[] Qmf = [3, -11, -11, 53, 12, -156, 32, 362, -210, -805, 951, 3876, 3876, 951, -805, -210, 362, 32, -156, 12, 53, -11, -11, 3];
    // QUANTL decision levels; ILN/ILP code the interval for negative and positive differences.
    private static readonly int[] Q6 = [0, 35, 72, 110, 150, 190, 233, 276, 323, 370, 422, 473, 530, 587, 650, 714, 786, 858, 940, 1023, 1121, 1219, 1339, 1458, 1612, 1765, 1980, 2195, 2557, 2919];
    private static readonly int[] Iln = [0, 63, 62, 31, 30, 29, 28, 27, 26, 25, 24, 23, 22, 21, 20, 19, 18, 17, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4];
    private static readonly int[] Ilp = [0, 61, 60, 59, 58, 57, 56, 55, 54, 53, 52, 51, 50, 49, 48, 47, 46, 45, 44, 43, 42, 41, 40, 39, 38, 37, 36, 35, 34, 33, 32];
    // INVQAL (4-bit) and INVQBL (6-bit) output levels.
    private static readonly int[] Qm4 = [0, -20456, -12896, -8968, -6288, -4240, -2584, -1200, 20456, 12896, 8968, 6288, 4240, 2584, 1200, 0];
    private static readonly int[] Qm6 =
    [
        -136, -136, -136, -136, -24808, -21904, -19008, -16704, -14984, -13512, -12280, -11192, -10232, -9360, -8576, -7856,
        -7192, -6576, -6000, -5456, -4944, -4464, -4008, -3576, -3168, -2776, -2400, -2032, -1688, -1360, -1040, -728,
        24808, 21904, 19008, 16704, 14984, 13512, 12280, 11192, 10232, 9360, 8576, 7856, 7192, 6576, 6000, 5456,
        4944, 4464, 4008, 3576, 3168, 2776, 2400, 2032, 1688, 1360, 1040, 728, 432, 136, -432, -136,
    ];
    // LOGSCL / LOGSCH scale factor multipliers.
    private static readonly int[] Rl42 = [0, 7, 6, 5, 4, 3, 2, 1, 7, 6, 5, 4, 3, 2, 1, 0];
    private static readonly int[] Wl = [-60, -30, 58, 172, 334, 538, 1198, 3042];
    private static readonly int[] Qm2 = [-7408, -1616, 7408, 1616];
    private static readonly int[] Rh2 = [2, 1, 2, 1];
    private static readonly int[] Wh = [0, -214, 798];
    // SCALEL: 2^(i/32) in Q11.
    private static readonly int[] Ilb = [.. Enumerable.Range(0, 32).Select(i => (int)Math.Round(2048 * Math.Pow(2, i / 32.0)))];

    private readonly Band _low = new(), _high = new();
    private readonly int[] _x = new int[24];

    public byte[] Encode(short[] pcm)
    {
        var output = new byte[pcm.Length / 2];
        for (var n = 0; n < output.Length; n++)
        {
            // Transmit QMF: xA from the even taps, xB from the odd ones (newest sample first).
            Array.Copy(_x, 0, _x, 2, 22);
            _x[1] = pcm[2 * n];
            _x[0] = pcm[2 * n + 1];
            long xa = 0, xb = 0;
            for (var i = 0; i < 12; i++)
            {
                xa += (long)Qmf[2 * i] * _x[2 * i];
                xb += (long)Qmf[2 * i + 1] * _x[2 * i + 1];
            }
            var xl = Limit((int)((xa + xb) >> 14), -16384, 16383);
            var xh = Limit((int)((xa - xb) >> 14), -16384, 16383);

            // Lower sub-band: SUBTRA, QUANTL.
            var el = Sat(xl - _low.S);
            var wd = el >= 0 ? el : -(el + 1);
            var mil = 1;
            while (mil < 30 && wd >= (Q6[mil] * _low.Det) >> 12) mil++;
            var il = el < 0 ? Iln[mil] : Ilp[mil];
            _low.Update(Qm4[il >> 2], Wl[Rl42[il >> 2]], 18432, 8);

            // Higher sub-band: SUBTRA, QUANTH.
            var eh = Sat(xh - _high.S);
            wd = eh >= 0 ? eh : -(eh + 1);
            var mih = wd >= (564 * _high.Det) >> 12 ? 2 : 1;
            var ih = eh < 0 ? (mih == 2 ? 0 : 1) : (mih == 2 ? 2 : 3);
            _high.Update(Qm2[ih], Wh[Rh2[ih]], 22528, 10);

            output[n] = (byte)(ih << 6 | il);
        }
        return output;
    }

    public short[] Decode(byte[] data)
    {
        var output = new short[data.Length * 2];
        for (var n = 0; n < data.Length; n++)
        {
            int il = data[n] & 0x3F, ih = data[n] >> 6;
            // INVQBL gives the 6-bit output; the predictor adapts on the 4-bit one, as the encoder.
            var rl = Limit(_low.S + ((_low.Det * Qm6[il]) >> 15), -16384, 16383);
            _low.Update(Qm4[il >> 2], Wl[Rl42[il >> 2]], 18432, 8);
            var rh = Limit(_high.S + ((_high.Det * Qm2[ih]) >> 15), -16384, 16383);
            _high.Update(Qm2[ih], Wh[Rh2[ih]], 22528, 10);

            // Receive QMF: xd = rl - rh feeds the even taps, xs = rl + rh the odd ones.
            Array.Copy(_x, 0, _x, 2, 22);
            _x[1] = rl - rh;
            _x[0] = rl + rh;
            long even = 0, odd = 0;
            for (var i = 0; i < 12; i++)
            {
                even += (long)Qmf[2 * i] * _x[2 * i + 1];
                odd += (long)Qmf[2 * i + 1] * _x[2 * i];
            }
            output[2 * n] = (short)Limit((int)(even >> 11), short.MinValue, short.MaxValue);
            output[2 * n + 1] = (short)Limit((int)(odd >> 11), short.MinValue, short.MaxValue);
        }
        return output;
    }

    private static int Sat(int v) => Limit(v, short.MinValue, short.MaxValue);
    private static int Limit(int v, int min, int max) => v < min ? min : v > max ? max : v;

    /// <summary>Adaptive quantiser scale and pole-zero predictor of one sub-band.</summary>
    private sealed class Band
    {
        public int S, Det = 32;
        private int _nb, _sz;
        private readonly int[] _a = new int[3], _b = new int[7], _d = new int[7], _p = new int[3], _r = new int[3];

        /// <param name="q">INVQAL/INVQAH level</param><param name="w">LOGSCL/LOGSCH step</param>
        public void Update(int q, int w, int nbMax, int shift)
        {
            var d = (Det * q) >> 15;
            // LOGSCL/LOGSCH and SCALEL/SCALEH.
            _nb = Limit(((_nb * 127) >> 7) + w, 0, nbMax);
            var exponent = shift - (_nb >> 11);
            var scale = Ilb[(_nb >> 6) & 31];
            Det = (exponent < 0 ? scale << -exponent : scale >> exponent) << 2;

            // RECONS, PARREC.
            var r0 = Sat(S + d);
            var p0 = Sat(_sz + d);
            // UPPOL2.
            int sg0 = p0 >> 15, sg1 = _p[1] >> 15, sg2 = _p[2] >> 15;
            var wd1 = Sat(_a[1] << 2);
            var wd2 = Math.Min(sg0 == sg1 ? -wd1 : wd1, 32767);
            var a2 = Limit((sg0 == sg2 ? 128 : -128) + (wd2 >> 7) + ((_a[2] * 32512) >> 15), -12288, 12288);
            // UPPOL1.
            var a1 = Sat((sg0 == sg1 ? 192 : -192) + ((_a[1] * 32640) >> 15));
            var wd3 = Sat(15360 - a2);
            a1 = Limit(a1, -wd3, wd3);
            // UPZERO.
            var step = d == 0 ? 0 : 128;
            for (var i = 1; i < 7; i++)
                _b[i] = Sat(((_d[i] >> 15) == (d >> 15) ? step : -step) + ((_b[i] * 32640) >> 15));
            // DELAYA.
            Array.Copy(_d, 0, _d, 1, 6);
            _d[1] = d;
            _r[2] = _r[1]; _r[1] = r0;
            _p[2] = _p[1]; _p[1] = p0;
            _a[1] = a1; _a[2] = a2;
            // FILTEP, FILTEZ, PREDIC.
            var sp = Sat(((_a[1] * Sat(_r[1] + _r[1])) >> 15) + ((_a[2] * Sat(_r[2] + _r[2])) >> 15));
            _sz = 0;
            for (var i = 1; i < 7; i++)
                _sz += (_b[i] * Sat(_d[i] + _d[i])) >> 15;
            _sz = Sat(_sz);
            S = Sat(sp + _sz);
        }
    }
}
