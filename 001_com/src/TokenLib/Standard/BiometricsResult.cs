/*
 * Pairs a PIN string with the biometrics outcome code that came with it.
 */
using System;

namespace TokenLib.Standard
{
    public class BiometricsResult
    {
        public String Pin { get; set; }
        public BiometricsResults Result { get; set; }
    }
}
