/*
 * Holds one engine-and-propeller preset as a plain record of public fields, with two read-only
 * properties derived from those fields.
 */
namespace ROPlanesPlus
{
    public class PropellerPreset
    {
        public string id;
        public string displayName;
        public string historicalAircraft;
        public string description;
        public EngineArchitecture architecture;
        public int subStyleIndex;
        public int cylindersPerRow;
        public bool isContraRotating;
        public float cowlDiameter;
        public float cowlLength;
        public float propDiameter;
        public int bladeCount;
        public BladePlanform bladePlanform;
        public SpinnerStyle spinnerStyle;
        public NacelleStyle nacelleStyle;
        public string liveryName;
        public float massTons;
        public float shaftPowerHP;
        public AspirationType aspiration;
        public double displacement;
        public double compression;
        public double minRPM;
        public double maxRPM;
        public double gearRatio;
        public double bsfc;
        public double coolerEffic;
        public double ramAir;
        public double exhaustThrust;
        public double meredithEffect;
        public double boost0;
        public double rated0;
        public double boost1;
        public double rated1;
        public double cost1;
        public bool turbo;
        public double wastegateMP;
        public string propName;
        public float ctTweak;
        public float cpTweak;
        /// <summary>
        /// These fields have initializers, so a preset that never assigns them keeps these
        /// defaults, while the fields above start at null, zero or false.
        /// </summary>
        public string techRequired = "unlockParts";
        public int cowlFit = 1;
        public float wepMultiplier = 1f;
        public double coolerMin = -200;
        public double switchAlt = -1;
        /// <summary>
        /// True only when architecture is Turboprop, and false for every other EngineArchitecture
        /// value.
        /// </summary>
        public bool IsTurboprop { get { return architecture == EngineArchitecture.Turboprop; } }
        public float CriticalAltitudeKm
        {
            get
            {
                // Takes the larger of rated1 and rated0 (rated0 on a tie), then divides by 1000;
                // for example, rated0 = 4000 and rated1 = 6500 give 6.5.
                double alt = rated1 > rated0 ? rated1 : rated0;
                return (float)(alt / 1000.0);
            }
        }
    }
}
