/*
 * Runs a signal through up to four chained second-order recursive sections, one sample per call.
 * The constructor picks a fixed coefficient set and a section count (tap) from the FilterProperty
 * value. filter then sends each sample through filter1, filter2 or filter4 according to that
 * count. Each section computes a0*x[n] + a1*x[n-1] + a2*x[n-2] - b1*y[n-1] - b2*y[n-2], and its
 * output is the input of the next section. The delay fields keep their values between calls, so
 * one instance must serve exactly one signal stream, fed in sample order.
 */
namespace IWS920Command
{
    class IIR2
    {
        /// <summary>
        /// Each member selects one hard-coded coefficient set. Five members run four sections,
        /// HPF2_500mHZ_410SPS runs two, and HPF1_700mHZ_410SPS runs one.
        /// </summary>
        public enum FilterProperty
        {
            LPF4_5HZ_410SPS,
            BRF4_35HZ_65HZ_410SPS,
            HPF2_500mHZ_410SPS,
            HPF1_700mHZ_410SPS,
            LPF_40HZ_410SPS,
            LPF_20HZ_410SPS,
            LPF_10HZ_410SPS
        }

        /// <summary>
        /// Number of chained sections in use (1, 2 or 4). Only the constructor sets it, and any
        /// other value makes filter return 0.
        /// </summary>
        int tap;
        /// <summary>
        /// Section 0 coefficients: the a values weight the current and two past inputs, and the b
        /// values weight the two past outputs. The current output has an implied weight of 1, so no
        /// b?0 field exists.
        /// </summary>
        double a00, a01, a02, b01, b02;
        /// <summary>
        /// Sections 1 to 3 use the same layout. A section beyond tap keeps its default 0 and is
        /// never read, because filter1 uses only section 0 and filter2 only sections 0 and 1.
        /// </summary>
        double a10, a11, a12, b11, b12;
        double a20, a21, a22, b21, b22;
        double a30, a31, a32, b31, b32;
        /// <summary>
        /// In the delay line, z_ holds the value one sample ago and zz_ the value two samples ago.
        /// Only section 0 has its own input history; section k reads z_out(k-1) and zz_out(k-1) as
        /// its past inputs, since its input is section k-1's output. All of them start at 0, so the
        /// filter starts from rest.
        /// </summary>
        double z_in0, zz_in0, z_out0, zz_out0, z_out1, zz_out1, z_out2, zz_out2, z_out3, zz_out3;

        public IIR2(FilterProperty fp)
        {
            // Each case assigns literal coefficients with no design step at run time, so changing
            // a response means replacing every coefficient of that case together with its tap.
            switch (fp)
            {
                case FilterProperty.LPF4_5HZ_410SPS:
                    tap = 4;
                    a00 = 1.504834033e-03;
                    a01 = 2.009669467e-03 + 1.0e-03;
                    a02 = 1.504834033e-03;
                    b01 = -1.986344251;
                    b02 = 0.992363589;
                    a10 = 1.101265615e-03;
                    a11 = 0.002202533;
                    a12 = 1.101265615e-03;
                    b11 = -1.973992126;
                    b12 = 0.978397192;
                    a20 = 5.420071352e-04;
                    a21 = 0.001084014;
                    a22 = 5.420071352e-04;
                    b21 = -1.965655768;
                    b22 = 0.967823796;
                    a30 = 1.499024016e-04;
                    a31 = 0.000299804;
                    a32 = 1.499024016e-04;
                    b31 = -1.961540521;
                    b32 = 0.96214013;
                    break;
                case FilterProperty.BRF4_35HZ_65HZ_410SPS:
                    tap = 4;
                    a00 = 0.855056674;
                    a01 = -1.264615813;
                    a02 = 0.855056674;
                    b01 = -1.068208998;
                    b02 = 0.906520164;
                    a10 = 1.033041688;
                    a11 = -1.527852941;
                    a12 = 1.033041688;
                    b11 = -1.653954239;
                    b12 = 0.939982079;
                    a20 = 0.6632326;
                    a21 = -0.980910925;
                    a22 = 0.6632326;
                    b21 = -0.790185391;
                    b22 = 0.517190734;
                    a30 = 0.90525405;
                    a31 = -1.338856968;
                    a32 = 0.90525405;
                    b31 = -1.462591842;
                    b32 = 0.686773227;
                    break;
                case FilterProperty.LPF_40HZ_410SPS:
                    tap = 4;
                    a00 = 0.090885481;
                    a01 = 0.181770961;
                    a02 = 0.090885481;
                    b01 = -1.580600145;
                    b02 = 0.944142068;
                    a10 = 6.515154243e-02;
                    a11 = 1.303030849e-01;
                    a12 = 6.515154243e-02;
                    b11 = -1.584607628;
                    b12 = 0.845213798;
                    a20 = 0.032043292;
                    a21 = 0.064086584;
                    a22 = 0.032043292;
                    b21 = -1.641440474;
                    b22 = 0.769613642;
                    a30 = 8.906325325e-03;
                    a31 = 0.01781265;
                    a32 = 8.906325325e-03;
                    b31 = -1.691941856;
                    b32 = 0.727567156;
                    break;
                case FilterProperty.LPF_20HZ_410SPS:
                    tap = 4;
                    a00 = 2.362126074e-02;
                    a01 = 0.047242522;
                    a02 = 2.362126074e-02;
                    b01 = -1.875768764;
                    b02 = 0.970253808;
                    a10 = 0.017039304;
                    a11 = 0.034078608;
                    a12 = 0.017039304;
                    b11 = -1.848896421;
                    b12 = 0.917053638;
                    a20 = 8.326720446e-03;
                    a21 = 0.01665344;
                    a22 = 8.326720446e-03;
                    b21 = -1.84402505;
                    b22 = 0.877331929;
                    a30 = 2.297183592e-03;
                    a31 = 0.004594368;
                    a32 = 2.297183592e-03;
                    b31 = -1.846833768;
                    b32 = 0.856022503;
                    break;
                case FilterProperty.LPF_10HZ_410SPS:
                    tap = 4;
                    a00 = 5.987037234e-03;
                    a01 = 1.197407447e-02;
                    a02 = 5.987037234e-03;
                    b01 = -1.960883347;
                    b02 = 0.984831496;
                    a10 = 4.356420785e-03;
                    a11 = 0.008712841;
                    a12 = 4.356420785e-03;
                    b11 = -1.939908724;
                    b12 = 0.957334406;
                    a20 = 2.136464743e-03;
                    a21 = 0.00427293;
                    a22 = 2.136464743e-03;
                    b21 = -1.928131964;
                    b22 = 0.936677824;
                    a30 = 5.899115605e-04;
                    a31 = 0.001179824;
                    a32 = 5.899115605e-04;
                    b31 = -1.923254828;
                    b32 = 0.925614475;
                    break;
                // With tap 2, only sections 0 and 1 are assigned.
                case FilterProperty.HPF2_500mHZ_410SPS:
                    tap = 2;
                    //0.5Hz HPF2_500mHz_410sps
                    a00 = 0.998618442;
                    a01 = -1.997236885;
                    a02 = 0.998618442;
                    b01 = -1.997210979;
                    b02 = 0.997262791;
                    a10 = 0.991251434;
                    a11 = -1.982502868;
                    a12 = 0.991251434;
                    b11 = -1.982434541;
                    b12 = 0.982571194;
                    break;
                case FilterProperty.HPF1_700mHZ_410SPS:
                    tap = 1;
                    //0.7Hz HPF1_700mHz_410sps
                    a00 = 0.99530692;
                    a01 = -1.99061384;
                    a02 = 0.99530692;
                    b01 = -1.990584191;
                    b02 = 0.99064349;
                    break;
            }
        }
        /// <summary>
        /// Dispatches on tap. Both the value returned and the history it updates depend on which
        /// path runs.
        /// </summary>
        public double filter(double value)
        {
            if (tap == 4)
                return filter4(value);
            else if (tap == 2)
                return filter2(value);
            else if (tap == 1)
                return filter1(value);
            else
                return 0;
        }
        protected double filter1(double value)
        {
            // From a fresh state, the first call returns a00 * value; for HPF1_700mHZ_410SPS an
            // input of 1 gives 0.99530692. Later calls add the weighted history.
            double v = a00 * value + a01 * z_in0 + a02 * zz_in0 - b01 * z_out0 - b02 * zz_out0;
            // History shifts oldest first: zz takes the old z before z is overwritten, otherwise
            // both would hold the newest value.
            zz_out0 = z_out0;
            z_out0 = v;
            zz_in0 = z_in0;
            z_in0 = value;

            return v;
        }
        protected double filter2(double value)
        {
            double v0 = a00 * value + a01 * z_in0 + a02 * zz_in0 - b01 * z_out0 - b02 * zz_out0;
            // Section 1 uses v0 as its current input and section 0's output history as its past
            // inputs. That history must still hold the old values here, so the shift comes only
            // after both sections are computed.
            double v = a10 * v0 + a11 * z_out0 + a12 * zz_out0 - b11 * z_out1 - b12 * zz_out1;
            zz_out1 = z_out1;
            z_out1 = v;
            zz_out0 = z_out0;
            z_out0 = v0;
            zz_in0 = z_in0;
            z_in0 = value;

            return v;
        }
        protected double filter4(double value)
        {
            // Each line feeds the previous section's fresh output into the next section, with the
            // previous section's output history as past inputs.
            double v0 = a00 * value + a01 * z_in0 + a02 * zz_in0 - b01 * z_out0 - b02 * zz_out0;
            double v1 = a10 * v0 + a11 * z_out0 + a12 * zz_out0 - b11 * z_out1 - b12 * zz_out1;
            double v2 = a20 * v1 + a21 * z_out1 + a22 * zz_out1 - b21 * z_out2 - b22 * zz_out2;
            double v = a30 * v2 + a31 * z_out2 + a32 * zz_out2 - b31 * z_out3 - b32 * zz_out3;
            // Shifts run from the last section back to the first, zz before z in each. No z_out
            // changes until all four sections have read the old values.
            zz_out3 = z_out3;
            z_out3 = v;
            zz_out2 = z_out2;
            z_out2 = v2;
            zz_out1 = z_out1;
            z_out1 = v1;
            zz_out0 = z_out0;
            z_out0 = v0;
            zz_in0 = z_in0;
            z_in0 = value;

            return v;
        }
    }
}
