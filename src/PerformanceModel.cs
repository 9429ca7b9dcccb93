using System;
using UnityEngine;

namespace ROPlanesPlus
{
    /// <summary>
    /// Powerplant / propulsion model:
    ///   - International Standard Atmosphere (lapse-rate troposphere + exp isothermal stratosphere)
    ///   - momentum-theory propeller thrust with swirl and tip-Mach losses
    ///   - two-stage supercharger rated-altitude logic
    ///   - turboprop exhaust thrust
    ///   - fuel burn and half-power altitude
    /// </summary>
    public static class PerformanceModel
    {
        public const float HPToW = 745.6999f;

        /// <summary>ISA atmosphere: lapse-rate troposphere up to 11 km, isothermal stratosphere above.</summary>
        public static void Atmosphere(float altM, out float rho, out float speedOfSound, out float sigma)
        {
            // Negative altitudes are clamped to sea level, so below-ground input returns sea-level
            // ISA values.
            float h = Mathf.Max(0f, altM);
            float T, p;
            if (h < 11000f)
            {
                T = 288.15f - 0.0065f * h;
                p = 101325f * Mathf.Pow(T / 288.15f, 5.2559f);
            }
            else
            {
                T = 216.65f;
                // Above 11 km the temperature is constant, so pressure decays exponentially from
                // 22632 Pa at the tropopause.
                p = 22632f * Mathf.Exp(-(h - 11000f) / 6341.6f);
            }
            // The ideal gas law gives about 1.225 kg/m³ at sea level, which makes sigma exactly 1
            // there.
            rho = p / (287.05f * T);
            speedOfSound = Mathf.Sqrt(1.4f * 287.05f * T);
            sigma = rho / 1.225f;
        }

        static float Sigma(float altM)
        {
            float r, c;
            Atmosphere(altM, out r, out c, out float s);
            return s;
        }

        /// <summary>Rated power up to the rated altitude; above it power falls with the density
        /// ratio to the power 1.1.</summary>
        static float StagePower(float ratedHP, float ratedAlt, float alt, float sigma)
        {
            if (alt <= ratedAlt) return ratedHP;
            // Power is scaled by density relative to the rated altitude, not sea level, so it is
            // continuous at the rated altitude: sigma equal to Sigma(ratedAlt) returns ratedHP.
            return ratedHP * Mathf.Pow(sigma / Sigma(ratedAlt), 1.1f);
        }

        /// <summary>Shaft power corrected to altitude.</summary>
        public static float PowerHP(AJEParameters a, bool turboprop, float altM, float mult)
        {
            if (a == null) return 0f;
            float sigma = Sigma(altM);
            float ratedHP = mult * (float)a.power;
            // Turboprops have no rated altitude and lapse with sigma^0.75; at 6 km (sigma about
            // 0.54) that leaves about 63% of rated power.
            if (turboprop) return ratedHP * Mathf.Pow(sigma, 0.75f);
            if (a.turbo) return StagePower(ratedHP, (float)Math.Max(0.0, a.rated0), altM, sigma);
            // With no boost figure the engine is treated as naturally aspirated and lapses from
            // sea level with sigma^1.1.
            if (a.boost0 <= 0.01)
                return ratedHP * Mathf.Pow(sigma, 1.1f);
            float low = StagePower(ratedHP, (float)Math.Max(0.0, a.rated0), altM, sigma);
            if (a.rated1 > 0)
                low = Mathf.Max(low, StagePower(ratedHP - (float)a.cost1 * mult, (float)a.rated1, altM, sigma));
            return low;
        }

        /// <summary>Thrust from momentum theory with an efficiency that rises with airspeed up to 70 m/s,
        /// reduced above a helical tip Mach of 0.85; turboprops add exhaust thrust.</summary>
        public static float ThrustKN(float shaftHP, float propDiameter, bool contra, bool turboprop,
                                     double exhaustThrust, float maxPropRPM, float speedMS, float altM)
        {
            if (shaftHP <= 0f || propDiameter <= 0.1f) return 0f;
            Atmosphere(altM, out float rho, out float speedOfSound, out float __);
            float disc = 0.25f * Mathf.PI * propDiameter * propDiameter;
            float V = Mathf.Max(0f, speedMS);

            float swirl = 1f - SwirlLoss(shaftHP, propDiameter) * (contra ? 0.2f : 1f);
            float effLow = 0.66f * swirl, effHigh = 0.90f * swirl;
            float p = Mathf.Clamp01(V / 70f);
            // Smoothstep blend of efficiency: 0 m/s gives effLow, 70 m/s and above give effHigh,
            // and 35 m/s gives the midpoint.
            float eta = Mathf.Lerp(effLow, effHigh, p * p * (3f - 2f * p));
            float powerW = eta * shaftHP * HPToW;

            // The upper bound is the static thrust from actuator-disc theory, plus margin, so the
            // bisection always brackets the solution.
            float low = 0f, high = Mathf.Pow(2f * rho * disc * powerW * powerW, 1f / 3f) * 1.05f + 1f;
            // After 40 halvings the bracket is far below float resolution of the thrust.
            for (int i = 0; i < 40; i++)
            {
                float T = 0.5f * (low + high);
                float vi = -0.5f * V + Mathf.Sqrt(0.25f * V * V + T / (2f * rho * disc));
                // Thrust times disc velocity must equal the absorbed power; too much power means T
                // is too high.
                if (T * (V + vi) > powerW) high = T; else low = T;
            }
            float thrust = 0.5f * (low + high);

            // Compressibility: beyond tip Mach ~0.85 the blades shed thrust hard (transonic losses)
            float tipSpeed = Mathf.PI * propDiameter * maxPropRPM / 60f;
            float matip = Mathf.Sqrt(tipSpeed * tipSpeed + V * V) / speedOfSound;
            // Each 0.1 of tip Mach above 0.85 removes 16% of the thrust, and the factor never
            // drops below 0.35.
            if (matip > 0.85f) thrust *= Mathf.Max(0.35f, 1f - 1.6f * (matip - 0.85f));
            // Exhaust thrust fades with airspeed and is held at no less than half its static value
            // from 250 m/s upward.
            if (turboprop) thrust += shaftHP * 0.65f * (float)exhaustThrust * Mathf.Max(0.5f, 1f - V / 500f);
            return thrust * 0.001f;
        }

        /// <summary>Swirl/duct loss fraction of ideal propeller efficiency for a given disc loading.</summary>
        public static float SwirlLoss(float shaftHP, float propDiameter)
        {
            float disc = 0.25f * Mathf.PI * propDiameter * propDiameter;
            // Disc area is floored at 0.5 m² so tiny diameters cannot blow up the loading.
            float discKW = shaftHP * 0.7457f / Mathf.Max(0.5f, disc);
            return Mathf.Clamp(0.02f + 0.00035f * discKW, 0.02f, 0.15f);
        }

        /// <summary>Efficiency gain of counter-rotating blades: the second stage recovers most swirl loss.</summary>
        public static float ContraThrustGain(float shaftHP, float propDiameter)
        {
            float f = SwirlLoss(shaftHP, propDiameter);
            // Contra-rotation keeps only 20% of the swirl loss; with f = 0.1 the gain is 0.98/0.9,
            // about 1.089.
            return (1f - 0.2f * f) / (1f - f);
        }

        /// <summary>Helical tip Mach (relative to local sound speed) given axial speed.</summary>
        public static float HelicalTipMach(float propDiameter, float maxPropRPM, float speedMS, float altM)
        {
            Atmosphere(altM, out float rho, out float a, out float s);
            float tipSpeed = Mathf.PI * propDiameter * maxPropRPM / 60f;
            return Mathf.Sqrt(tipSpeed * tipSpeed + speedMS * speedMS) / a;
        }

        /// <summary>Fuel burn from specific fuel consumption, shaft power and fuel density.</summary>
        public static float FuelLitresPerHour(double bsfc, float shaftHP, string fuel)
        {
            // Any fuel name other than Kerosene, including null, uses the 0.72 kg/L density.
            float density = string.Equals(fuel, "Kerosene", StringComparison.OrdinalIgnoreCase) ? 0.80f : 0.72f;
            // This assumes bsfc is in kg per joule of shaft work, so kg/s × 3600 / density gives
            // litres per hour.
            return (float)bsfc * shaftHP * HPToW * 3600f / density;
        }

        /// <summary>Altitude at which power has fallen to half of sea-level, searched in 100m steps.</summary>
        public static float HalfPowerAltitude(AJEParameters a, bool turboprop)
        {
            float sl = PowerHP(a, turboprop, 0f, 1f);
            // Returns the first 100 m step below half power, so the result overshoots the true
            // crossing by up to 100 m; 16000 means never reached.
            for (float alt = 0f; alt <= 16000f; alt += 100f)
                if (PowerHP(a, turboprop, alt, 1f) < 0.5f * sl) return alt;
            return 16000f;
        }
    }
}
