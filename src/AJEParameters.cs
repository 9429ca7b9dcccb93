namespace ROPlanesPlus
{
    /// <summary>
    /// Atmospheric performance parameters of a propeller engine.
    /// </summary>
    public class AJEParameters
    {
        /// <summary>
        /// Engine performance values copied from a preset for the atmospheric engine model. Units
        /// follow the preset fields of the same names.
        /// </summary>
        public double power;
        public double displacement;
        public double compression;
        public double minRPM;
        public double maxRPM;
        public double gearRatio;
        public double bsfc;
        public double coolerEffic;
        public double coolerMin;
        public double ramAir;
        public double exhaustThrust;
        public double meredithEffect;
        public double boost0;
        public double rated0;
        public double boost1;
        public double rated1;
        public double cost1;
        /// <summary>
        /// A positive value is the altitude at which the supercharger changes gear, as in the DB
        /// 605A preset at 3500.
        /// </summary>
        public double switchAlt;     // -1 = no gear ratio switch
        public bool turbo;
        public double wastegateMP;
        public string propName;
        /// <summary>
        /// propDiam has no counterpart field in PropellerPreset; presets carry propDiameter
        /// instead.
        /// </summary>
        public double propDiam;
        public float ctTweak;
        public float cpTweak;
    }
}
