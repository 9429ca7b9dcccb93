/*
 * Holds the propeller editor's static catalogue of engine presets, its dropdown option tables and
 * helpers that turn indices and loose strings into labels and back. The livery, paint and finish
 * arrays are parallel tables, so one dropdown index picks a display name, key and colours
 * together. The Parse helpers map free text onto those indices and fall back to 0 when nothing
 * matches. GetPreset resolves a current or legacy id to an entry of the shared preset list.
 * GetChooserOptions filters that list by engine kind and by the unlock state that IsTechAvailable
 * reports, then appends the custom entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ROPlanesPlus
{
    /// <summary>
    /// Preset database, architecture option lists and helper methods for
    /// the propeller editor window.
    /// </summary>
    public static class PropellerPresets
    {
        /// <summary>
        /// No entry in the preset list uses this id, so GetPreset returns null for it.
        /// GetChooserOptions appends it as the last id and also uses it as that entry's label.
        /// </summary>
        public const string CustomId          = "Custom";
        /// <summary>
        /// Tech node id assigned as techRequired on one turboprop preset below; IsTechAvailable
        /// checks it like any other tech id.
        /// </summary>
        public const string TurbopropTech     = "matureSupersonic";
        /// <summary>
        /// Index of "Custom Paint" in LiveryOptions and of "custom" in LiveryKeys; it must move if
        /// either array is reordered.
        /// </summary>
        public const int    CustomLiveryIndex = 14;

        /// <summary>
        /// Display labels for the architecture dropdown; the helpers below work with indices cast
        /// from EngineArchitecture, not with these strings.
        /// </summary>
        public static readonly string[] ArchitectureOptions  = { "Radial", "V-Inline", "Turboprop" };
        /// <summary>
        /// ParseSubStyle reads these letters back as 0, 1 and 2, matching their positions here.
        /// </summary>
        public static readonly string[] SubStyleOptions      = { "A", "B", "C" };
        public static readonly string[] BladePlanformOptions = { "Elliptical", "Wide Paddle", "Scimitar Swept" };
        public static readonly string[] SpinnerStyleOptions  = { "Pointed Fighter", "Rounded Dome", "Hollow Cannon Hub", "Exposed Hub" };
        /// <summary>
        /// Six aspiration labels shown in the editor, listed in dropdown order.
        /// </summary>
        public static readonly string[] AspirationOptions    = { "Naturally Aspirated", "1-Stage 1-Speed", "1-Stage 2-Speed",
                                                                 "2-Stage Intercooled", "Turbosupercharged", "Turbo-Compound" };
        public static readonly string[] NacelleOptions       = { "Firewall Mount", "Short Wing Nacelle", "Streamlined Tank Nacelle" };
        /// <summary>
        /// LiveryOptions, LiveryKeys, LiveryTop and LiveryBottom each hold 15 entries and are
        /// indexed together. ParseLivery returns a position in this array, so adding or reordering
        /// a livery means editing all four arrays in step.
        /// </summary>
        public static readonly string[] LiveryOptions        = { "Polished Aluminum", "RAF Camo + Sky", "Luftwaffe Mottled",
                                                                 "US Navy Sea Blue", "Soviet VVS Metal", "USAAF Olive Drab",
                                                                 "Desert Camo", "IJN Black Cowl", "Air Racer Red", "Airliner White",
                                                                 "Night Fighter Black", "Trainer Yellow", "Arctic Whitewash",
                                                                 "Italian Smoke Rings", "Custom Paint" };
        /// <summary>
        /// Short keys for each livery, in the same order as LiveryOptions, so "custom" sits at
        /// CustomLiveryIndex.
        /// </summary>
        public static readonly string[] LiveryKeys           = { "aluminum", "raf", "luftwaffe", "usn", "soviet", "olive",
                                                                 "desert", "ijn", "racer", "civil", "night", "trainer",
                                                                 "arctic", "italian", "custom" };

        /// <summary>Top / bottom livery colours.</summary>
        public static readonly Color32[] LiveryTop =
        {
            new Color32(186, 190, 198, 255), new Color32( 56,  70,  45, 255), new Color32( 72,  78,  83, 255),
            new Color32( 32,  47,  76, 255), new Color32(104, 118, 126, 255), new Color32( 84,  82,  52, 255),
            new Color32(110,  86,  58, 255), new Color32( 30,  32,  34, 255), new Color32(178,  28,  28, 255),
            new Color32(232, 232, 228, 255), new Color32( 26,  26,  28, 255), new Color32(226, 178,  24, 255),
            new Color32(226, 228, 224, 255), new Color32(190, 160, 100, 255), new Color32(120, 120, 120, 255)
        };
        /// <summary>
        /// Lower-surface colour for each livery, indexed exactly like LiveryTop above. Every entry
        /// is fully opaque (alpha 255).
        /// </summary>
        public static readonly Color32[] LiveryBottom =
        {
            new Color32(170, 176, 184, 255), new Color32(146, 150, 152, 255), new Color32(150, 170, 182, 255),
            new Color32( 28,  42,  70, 255), new Color32(142, 172, 196, 255), new Color32(122, 124, 124, 255),
            new Color32( 98, 140, 190, 255), new Color32( 30,  32,  34, 255), new Color32(236, 236, 232, 255),
            new Color32(180, 186, 192, 255), new Color32( 26,  26,  28, 255), new Color32(226, 178,  24, 255),
            new Color32( 60,  74,  48, 255), new Color32(150, 152, 154, 255), new Color32(200, 200, 200, 255)
        };

        /// <summary>Paint swatches offered on the custom livery dropdown.</summary>
        public static readonly string[] PaintNames =
        {
            "White", "Light Grey", "Medium Grey", "Dark Grey", "Black",
            "Silver", "Insignia Red", "Maroon", "Orange", "Chrome Yellow",
            "Cream", "Sand", "Dark Earth", "Olive Drab", "Dark Green",
            "Sky", "Azure", "Sea Blue", "Navy Blue", "Royal Blue", "Teal", "Purple"
        };
        /// <summary>
        /// One colour per name in PaintNames, 22 in each array, matched by position. Both arrays
        /// must change together, or a swatch label would show the wrong colour.
        /// </summary>
        public static readonly Color32[] PaintColors =
        {
            new Color32(236,236,232,255), new Color32(186,188,190,255), new Color32(132,136,140,255), new Color32( 74, 78, 82,255),
            new Color32( 26, 26, 28,255), new Color32(196,200,206,255), new Color32(178, 30, 32,255), new Color32(110, 28, 32,255),
            new Color32(222,112, 26,255), new Color32(232,184, 24,255), new Color32(226,214,176,255), new Color32(190,160,100,255),
            new Color32(110, 86, 58,255), new Color32( 84, 82, 52,255), new Color32( 52, 70, 44,255), new Color32(188,200,166,255),
            new Color32( 98,140,190,255), new Color32( 32, 47, 76,255), new Color32( 22, 30, 58,255), new Color32( 30, 70,160,255),
            new Color32( 28,110,110,255), new Color32( 90, 50,120,255)
        };

        /// <summary>
        /// Finish labels, matched by index to the gloss bytes on the next line.
        /// </summary>
        public static readonly string[] FinishNames = { "Matt", "Satin", "Gloss" };
        /// <summary>
        /// Gloss byte for each finish, rising from Matt to Gloss on a 0 to 255 byte scale.
        /// </summary>
        public static readonly byte[]   FinishGloss = { 45, 120, 215 };

        /// <summary>
        /// Short engine type label, e.g. "18-cyl radial", "V-12".
        /// </summary>
        public static string EngineTypeName(int arch, int subStyle, int cylinders)
        {
            // Radial label puts the full count first, e.g. cylinders 18 gives "18-cyl radial".
            if (arch == (int)EngineArchitecture.Radial)
                return cylinders + "-cyl radial";
            // For V/inline engines the substyle picks the prefix: 2 gives "X-24" for 24 cylinders,
            // 1 gives "inverted V-12". Any other value, including negative or out-of-range ones,
            // falls through to a plain "V-12".
            if (arch == (int)EngineArchitecture.VInline)
            {
                if (subStyle == 2) return "X-" + cylinders;
                if (subStyle == 1) return "inverted V-" + cylinders;
                return "V-" + cylinders;
            }
            // Every architecture value other than Radial and VInline, including unknown ones, gets
            // a turboprop label. The substyle is clamped to 0..2 before it indexes the three-entry
            // array, so 5 becomes 2 and yields "free turbine turboprop". The cylinder count is
            // ignored here.
            return GetSubStyleLabels(arch)[Mathf.Clamp(subStyle, 0, 2)].ToLowerInvariant() + " turboprop";
        }

        /// <summary>Total cylinder (or compressor-stage group) count of a preset.</summary>
        public static int PresetCylinders(PropellerPreset p)
        {
            // The enum is cast to int because the physics helpers and the label functions take
            // architecture as an int index.
            int arch = (int)p.architecture;
            int rows = PropellerPhysicsEngine.CylinderRows(arch, p.subStyleIndex);
            // Passes the preset's own cylindersPerRow to the physics engine and lets it settle the
            // value used per row. Only one preset here sets that field explicitly.
            int perRow = PropellerPhysicsEngine.ResolveCylindersPerRow(arch, p.subStyleIndex, p.cylindersPerRow);
            // Row count times cylinders per row, the same figure EngineTypeName prints.
            return rows * perRow;
        }

        /// <summary>
        /// Returns a new three-entry array on each call, in substyle index order 0, 1 and 2. Any
        /// index other than Radial or VInline gets the turboprop intake labels.
        /// </summary>
        public static string[] GetSubStyleLabels(int archIdx)
        {
            if (archIdx == (int)EngineArchitecture.Radial)
                return new[] { "Twin row", "Single row", "Four rows" };
            if (archIdx == (int)EngineArchitecture.VInline)
                return new[] { "Upright V", "Inverted V", "X (4 banks)" };
            return new[] { "Chin intake", "Annular intake", "Free turbine" };
        }

        public static int ParseSubStyle(string value)
        {
            // Null or empty input maps to substyle 0, the same result as "A" or any unrecognised
            // text.
            if (string.IsNullOrEmpty(value)) return 0;
            // Trims first, so surrounding whitespace does not stop the prefix check below from
            // matching.
            string v = value.Trim();
            // Accepts the "Style X" form by keeping only the character right after "Style ".
            // "Style C" becomes "C". "Style  B", with two spaces, keeps a space and so falls to 0.
            // A bare "Style" is left whole after Trim and also gives 0.
            if (v.StartsWith("Style ", StringComparison.OrdinalIgnoreCase) && v.Length > 6)
                v = v.Substring(6, 1);
            // Only the first character counts, and case is ignored, so "b" and "Bravo" both give
            // 1.
            if (v.StartsWith("B", StringComparison.OrdinalIgnoreCase)) return 1;
            if (v.StartsWith("C", StringComparison.OrdinalIgnoreCase)) return 2;
            // Anything not starting with B or C, "A" included, is substyle 0.
            return 0;
        }

        public static int ParseArchitecture(string value)
        {
            // Null or empty input returns raw index 0.
            if (string.IsNullOrEmpty(value)) return 0;
            // "Turbo" is tested first and matches anywhere in the text, so any string containing
            // it maps to Turboprop, even one that also contains "V-".
            if (value.IndexOf("Turbo", StringComparison.OrdinalIgnoreCase) >= 0) return (int)EngineArchitecture.Turboprop;
            // Either "V-" or "Inline" anywhere, case-insensitive, selects VInline; "V-Inline" from
            // ArchitectureOptions hits both.
            if (value.IndexOf("V-", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("Inline", StringComparison.OrdinalIgnoreCase) >= 0) return (int)EngineArchitecture.VInline;
            // Any other non-empty text counts as Radial.
            return (int)EngineArchitecture.Radial;
        }

        /// <summary>
        /// Returns an index into LiveryOptions and the arrays parallel to it; every fallback lands
        /// on 0, "Polished Aluminum".
        /// </summary>
        public static int ParseLivery(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            // An exact display name, compared without regard to case, wins before any keyword
            // test, so "custom paint" returns 14.
            for (int i = 0; i < LiveryOptions.Length; i++)
                if (string.Equals(LiveryOptions[i], value, StringComparison.OrdinalIgnoreCase)) return i;
            // Keyword fallbacks are tried in order and match anywhere in the text. The key "raf"
            // returns 1 here, while the key "usn" contains none of these words and returns 0.
            if (value.IndexOf("RAF", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            if (value.IndexOf("Luftwaffe", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            // "Navy" selects "US Navy Sea Blue", index 3.
            if (value.IndexOf("Navy", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (value.IndexOf("Soviet", StringComparison.OrdinalIgnoreCase) >= 0) return 4;
            return 0;
        }

        /// <summary>Honours RO-style tech gating in career/science modes.</summary>
        public static bool IsTechAvailable(string techId)
        {
            // A null or empty tech id, or "unlockParts", means the preset is never gated.
            if (string.IsNullOrEmpty(techId) || techId == "unlockParts") return true;
            // These null checks run before Mode is read. When no game or R&D instance is loaded,
            // every preset counts as available instead of failing.
            if (HighLogic.CurrentGame == null || ResearchAndDevelopment.Instance == null) return true;
            var mode = HighLogic.CurrentGame.Mode;
            // Only career and science sandbox games gate presets; any other mode allows them all.
            if (mode != Game.Modes.CAREER && mode != Game.Modes.SCIENCE_SANDBOX) return true;
            // Any state other than Available, such as an unresearched node, hides the preset.
            return ResearchAndDevelopment.GetTechnologyState(techId) == RDTech.State.Available;
        }

        /// <summary>
        /// Static catalogue built once with the class and shared by every caller. Piston presets
        /// come first, then turboprops, and GetChooserOptions keeps this order. A few entries leave
        /// ctTweak and cpTweak unset, so those take PropellerPreset's default values.
        /// </summary>
        private static readonly List<PropellerPreset> _presets = new List<PropellerPreset>
        {
            new PropellerPreset
            {
                // The id is the lookup key for GetPreset, compared without regard to case, so ids
                // must stay unique even under case folding. Apart from the shape, livery and power
                // fields, each entry carries engine fields with the same names as AJEParameters,
                // such as bsfc, boost0/rated0 and switchAlt. The exception is propDiameter, which
                // stands in for propDiam.
                id = "Merlin66", displayName = "Rolls-Royce Merlin 66",
                historicalAircraft = "Spitfire LF.IX",
                description = "Two-stage two-speed intercooled V-12 at +25 lb boost.",
                architecture = EngineArchitecture.VInline, subStyleIndex = 0, cowlFit = 0, isContraRotating = false,
                cowlDiameter = 1.02f, cowlLength = 1.95f, propDiameter = 3.3f, bladeCount = 4,
                bladePlanform = BladePlanform.Elliptical, spinnerStyle = SpinnerStyle.PointedFighter,
                nacelleStyle = NacelleStyle.FirewallMount, liveryName = "RAF Camo + Sky", massTons = 0.94f, shaftPowerHP = 1975f,
                aspiration = AspirationType.TwoStageIntercooled,
                displacement = 1647, compression = 6, minRPM = 1793, maxRPM = 3000, gearRatio = 0.477,
                bsfc = 1.26e-7, coolerEffic = 0.67, coolerMin = -15, ramAir = 0.35, exhaustThrust = 0.75,
                meredithEffect = 0.007, boost0 = 50.9, rated0 = 1200, boost1 = 50.9, rated1 = 4280, cost1 = 255,
                switchAlt = -1, turbo = false, wastegateMP = 60.5, propName = "RotolRX5",
                ctTweak = 1f, cpTweak = 1f
            },
            new PropellerPreset
            {
                id = "Griffon88", displayName = "Rolls-Royce Griffon 88",
                historicalAircraft = "Seafire FR.47",
                description = "37-litre V-12 driving a 2x3 Rotol contra-rotating propeller.",
                architecture = EngineArchitecture.VInline, subStyleIndex = 0, isContraRotating = true,
                cowlDiameter = 1.1f, cowlLength = 2.1f, propDiameter = 3.35f, bladeCount = 3,
                bladePlanform = BladePlanform.Paddle, spinnerStyle = SpinnerStyle.PointedFighter,
                nacelleStyle = NacelleStyle.FirewallMount, liveryName = "RAF Camo + Sky", massTons = 1.237f, shaftPowerHP = 2320f,
                aspiration = AspirationType.TwoStageIntercooled,
                displacement = 2239, compression = 6, minRPM = 2000, maxRPM = 2750, gearRatio = 0.5102,
                bsfc = 1.162e-7, coolerEffic = 1, coolerMin = -200, ramAir = 0.9, exhaustThrust = 1,
                meredithEffect = 0.011, boost0 = 80.8, rated0 = 500, boost1 = 80.8, rated1 = 3800, cost1 = 390,
                switchAlt = -1, turbo = false, wastegateMP = 80.8, propName = "GriffonProp",
                ctTweak = 1f, cpTweak = 1f
            },
            new PropellerPreset
            {
                id = "DB605", displayName = "Daimler-Benz DB 605A",
                historicalAircraft = "Bf 109G-6",
                description = "Inverted V-12 with fluid-coupled supercharger; WEP = MW-50 injection.",
                architecture = EngineArchitecture.VInline, subStyleIndex = 1, cowlFit = 0, isContraRotating = false,
                cowlDiameter = 1.02f, cowlLength = 1.85f, propDiameter = 3f, bladeCount = 3,
                bladePlanform = BladePlanform.Paddle, spinnerStyle = SpinnerStyle.HollowCannon, nacelleStyle = NacelleStyle.FirewallMount, liveryName = "Luftwaffe Mottled",
                massTons = 0.976f, shaftPowerHP = 1475f, wepMultiplier = 1.2f,
                aspiration = AspirationType.SingleStage2Speed,
                displacement = 2176, compression = 8.5, minRPM = 1670, maxRPM = 2800, gearRatio = 0.594,
                bsfc = 1.2747e-7, coolerEffic = 0.325, coolerMin = 0, ramAir = 0, exhaustThrust = 1,
                meredithEffect = 0.015, boost0 = 39.3, rated0 = 2300, boost1 = 39.3, rated1 = 5650, cost1 = 165,
                switchAlt = 3500, turbo = false, wastegateMP = 38.9, propName = "RotolRX5",
                ctTweak = 1f, cpTweak = 1f
            },
            new PropellerPreset
            {
                id = "Jumo213E", displayName = "Junkers Jumo 213E",
                historicalAircraft = "Ta 152H",
                description = "High-altitude inverted V-12, two-stage three-speed supercharger; WEP = MW-50/GM-1.",
                architecture = EngineArchitecture.VInline, subStyleIndex = 1, isContraRotating = false,
                cowlDiameter = 1.12f, cowlLength = 1.95f, propDiameter = 3.6f, bladeCount = 3,
                bladePlanform = BladePlanform.Paddle, spinnerStyle = SpinnerStyle.HollowCannon, nacelleStyle = NacelleStyle.FirewallMount, liveryName = "Luftwaffe Mottled",
                massTons = 1.07f, shaftPowerHP = 1865f, wepMultiplier = 1.1f,
                aspiration = AspirationType.TwoStageIntercooled,
                displacement = 2135.2, compression = 6.5, minRPM = 2000, maxRPM = 3250, gearRatio = 0.426,
                bsfc = 8.498e-8, coolerEffic = 0.15, coolerMin = 65, ramAir = 0.3, exhaustThrust = 1.9,
                meredithEffect = 0.015, boost0 = 60.74, rated0 = 5000, boost1 = 60.74, rated1 = 9800, cost1 = 500,
                switchAlt = -1, turbo = false, wastegateMP = 60.74, propName = "HS6501A-0x4",
                ctTweak = 0.77f, cpTweak = 0.75f
            },
            new PropellerPreset
            {
                id = "V3420", displayName = "Allison V-3420",
                historicalAircraft = "Fisher P-75A Eagle",
                description = "Two coupled V-1710 banks with GE turbosupercharger and contra-rotating props.",
                architecture = EngineArchitecture.VInline, subStyleIndex = 2, isContraRotating = true,
                cowlDiameter = 1.32f, cowlLength = 2.3f, propDiameter = 4f, bladeCount = 3,
                bladePlanform = BladePlanform.Paddle, spinnerStyle = SpinnerStyle.PointedFighter, nacelleStyle = NacelleStyle.FirewallMount, liveryName = "Polished Aluminum",
                massTons = 1.65f, shaftPowerHP = 2600f,
                aspiration = AspirationType.Turbosupercharged,
                displacement = 3420, compression = 6.65, minRPM = 2300, maxRPM = 3000, gearRatio = 0.4,
                bsfc = 1.21e-7, coolerEffic = 0.75, coolerMin = -15, ramAir = 0.4, exhaustThrust = 0.8,
                meredithEffect = 0.01, boost0 = 60, rated0 = 6100, boost1 = 40, rated1 = 0, cost1 = 0,
                switchAlt = 40000, turbo = true, wastegateMP = 60, propName = "GriffonProp"
            },
            new PropellerPreset
            {
                id = "R1820", displayName = "Wright R-1820 Cyclone",
                historicalAircraft = "B-17G Flying Fortress",
                description = "Single-row radial with GE turbosupercharger for high-altitude bombing.",
                architecture = EngineArchitecture.Radial, subStyleIndex = 1, isContraRotating = false,
                cowlDiameter = 1.38f, cowlLength = 1.25f, propDiameter = 3.53f, bladeCount = 3,
                bladePlanform = BladePlanform.Elliptical, spinnerStyle = SpinnerStyle.ExposedHub, nacelleStyle = NacelleStyle.ShortWingNacelle, liveryName = "Polished Aluminum",
                massTons = 0.78f, shaftPowerHP = 1200f,
                aspiration = AspirationType.Turbosupercharged,
                displacement = 1823, compression = 6.7, minRPM = 1800, maxRPM = 2500, gearRatio = 0.5625,
                bsfc = 1.15e-7, coolerEffic = 0.3, coolerMin = 20, ramAir = 0.5, exhaustThrust = 0.2,
                meredithEffect = 0.003, boost0 = 46, rated0 = 7600, boost1 = 32, rated1 = 0, cost1 = 0,
                switchAlt = 40000, turbo = true, wastegateMP = 46, propName = "RotolRX5",
                ctTweak = 1f, cpTweak = 1f
            },
            new PropellerPreset
            {
                id = "R2800", displayName = "P&W R-2800 Double Wasp",
                historicalAircraft = "F4U-4 Corsair",
                description = "Twin-row 18-cylinder radial; WEP = water injection.",
                architecture = EngineArchitecture.Radial, subStyleIndex = 0, isContraRotating = false,
                cowlDiameter = 1.34f, cowlLength = 1.55f, propDiameter = 4.01f, bladeCount = 4,
                bladePlanform = BladePlanform.Paddle, spinnerStyle = SpinnerStyle.RoundedDome, nacelleStyle = NacelleStyle.FirewallMount, liveryName = "US Navy Sea Blue",
                massTons = 1.381f, shaftPowerHP = 2100f, wepMultiplier = 1.133f,
                aspiration = AspirationType.SingleStage2Speed,
                displacement = 2804.5, compression = 6.75, minRPM = 2200, maxRPM = 2800, gearRatio = 0.45,
                bsfc = 1.104e-7, coolerEffic = 0.35, coolerMin = 5, ramAir = 0.5, exhaustThrust = 1,
                meredithEffect = 0.005, boost0 = 60, rated0 = 10, boost1 = 52.5, rated1 = 7950, cost1 = 347,
                switchAlt = 1500, turbo = false, wastegateMP = 60, propName = "HS6501A-0x4",
                ctTweak = 1f, cpTweak = 1f
            },
            new PropellerPreset
            {
                id = "R3350TC", displayName = "Wright R-3350 Turbo-Compound",
                historicalAircraft = "L-1049 Super Constellation",
                description = "18-cylinder radial with three power-recovery turbines; WEP = water injection.",
                architecture = EngineArchitecture.Radial, subStyleIndex = 0, isContraRotating = false,
                cowlDiameter = 1.42f, cowlLength = 1.72f, propDiameter = 4.11f, bladeCount = 4,
                bladePlanform = BladePlanform.Paddle, spinnerStyle = SpinnerStyle.RoundedDome, nacelleStyle = NacelleStyle.ShortWingNacelle, liveryName = "Polished Aluminum",
                massTons = 1.89f, shaftPowerHP = 3250f, wepMultiplier = 1.077f,
                aspiration = AspirationType.TurboCompound,
                displacement = 3347, compression = 6.7, minRPM = 2200, maxRPM = 2800, gearRatio = 0.4375,
                bsfc = 7e-8, coolerEffic = 0.08, coolerMin = 20, ramAir = 0.8, exhaustThrust = 0.4,
                meredithEffect = 0.017, boost0 = 59.5, rated0 = 3500, boost1 = 59.5, rated1 = 8000, cost1 = 100,
                switchAlt = -1, turbo = true, wastegateMP = 59.5, propName = "HS6501A-0x4",
                ctTweak = 1f, cpTweak = 1f
            },
            new PropellerPreset
            {
                id = "R4360", displayName = "P&W R-4360 Wasp Major",
                historicalAircraft = "B-50 Superfortress / C-97",
                description = "Four-row 'corncob' radial with GE turbosupercharger; WEP = water injection.",
                architecture = EngineArchitecture.Radial, subStyleIndex = 2, isContraRotating = false,
                cowlDiameter = 1.45f, cowlLength = 2.15f, propDiameter = 5.08f, bladeCount = 4,
                bladePlanform = BladePlanform.Paddle, spinnerStyle = SpinnerStyle.RoundedDome, nacelleStyle = NacelleStyle.FirewallMount, liveryName = "Polished Aluminum",
                massTons = 2.25f, shaftPowerHP = 3500f, wepMultiplier = 1.086f,
                aspiration = AspirationType.Turbosupercharged,
                displacement = 4363, compression = 6.7, minRPM = 2200, maxRPM = 2700, gearRatio = 0.375,
                bsfc = 1.18e-7, coolerEffic = 0.3, coolerMin = 20, ramAir = 0.6, exhaustThrust = 0.3,
                meredithEffect = 0.005, boost0 = 58, rated0 = 9000, boost1 = 40, rated1 = 0, cost1 = 0,
                switchAlt = 40000, turbo = true, wastegateMP = 58, propName = "HS6501A-0x4",
                ctTweak = 1f, cpTweak = 1f
            },
            new PropellerPreset
            {
                id = "ASh82FN", displayName = "Shvetsov ASh-82FN",
                historicalAircraft = "La-7",
                description = "Fuel-injected twin-row Soviet fighter radial with two-speed supercharger.",
                architecture = EngineArchitecture.Radial, subStyleIndex = 0, cylindersPerRow = 7, isContraRotating = false,
                cowlDiameter = 1.26f, cowlLength = 1.42f, propDiameter = 3.1f, bladeCount = 3,
                bladePlanform = BladePlanform.Elliptical, spinnerStyle = SpinnerStyle.PointedFighter, nacelleStyle = NacelleStyle.FirewallMount, liveryName = "Soviet VVS Metal",
                massTons = 0.98f, shaftPowerHP = 1850f,
                aspiration = AspirationType.SingleStage2Speed,
                displacement = 2515, compression = 7.05, minRPM = 1500, maxRPM = 2500, gearRatio = 0.687,
                bsfc = 1.335e-7, coolerEffic = 1, coolerMin = -15, ramAir = 0.5, exhaustThrust = 0.3,
                meredithEffect = 0.001, boost0 = 39.4, rated0 = 750, boost1 = 39.4, rated1 = 5000, cost1 = 730,
                switchAlt = 3600, turbo = false, wastegateMP = 39.4, propName = "VISh-105V-4",
                ctTweak = 1f, cpTweak = 1f
            },
            // ---- Turboprop engines ----
            new PropellerPreset
            {
                id = "DoubleMamba", displayName = "AS Double Mamba",
                historicalAircraft = "Fairey Gannet AS.4",
                description = "Two coupled axial turboprops driving 2x4 contra-rotating propellers.",
                techRequired = "supersonicFlightRP0",
                architecture = EngineArchitecture.Turboprop, subStyleIndex = 1, isContraRotating = true,
                cowlDiameter = 1.18f, cowlLength = 2.2f, propDiameter = 3.96f, bladeCount = 4,
                bladePlanform = BladePlanform.Paddle, spinnerStyle = SpinnerStyle.PointedFighter, nacelleStyle = NacelleStyle.FirewallMount, liveryName = "RAF Camo + Sky",
                massTons = 1.35f, shaftPowerHP = 2950f,
                aspiration = AspirationType.NaturallyAspirated,
                displacement = 7100, compression = 6, minRPM = 2000, maxRPM = 2600, gearRatio = 0.496,
                bsfc = 1.15e-7, coolerEffic = 0, coolerMin = -200, ramAir = 1, exhaustThrust = 0.8,
                meredithEffect = 0.001, boost0 = 0, rated0 = 0, boost1 = 0, rated1 = 0, cost1 = 0,
                switchAlt = -1, turbo = false, wastegateMP = 52.5, propName = "4mHighAltx5"
            },
            new PropellerPreset
            {
                id = "T56", displayName = "Allison T56",
                historicalAircraft = "C-130H Hercules / P-3C Orion",
                description = "14-stage axial military turboprop with offset reduction gearbox.",
                techRequired = TurbopropTech,
                architecture = EngineArchitecture.Turboprop, subStyleIndex = 0, isContraRotating = false,
                cowlDiameter = 1.05f, cowlLength = 2.15f, propDiameter = 4.11f, bladeCount = 4,
                bladePlanform = BladePlanform.Paddle, spinnerStyle = SpinnerStyle.PointedFighter, nacelleStyle = NacelleStyle.ShortWingNacelle, liveryName = "Polished Aluminum",
                massTons = 1.35f, shaftPowerHP = 4910f,
                aspiration = AspirationType.NaturallyAspirated,
                displacement = 11800, compression = 6, minRPM = 2000, maxRPM = 2600, gearRatio = 0.392,
                bsfc = 8.45e-8, coolerEffic = 0, coolerMin = -200, ramAir = 1, exhaustThrust = 1,
                meredithEffect = 0.001, boost0 = 0, rated0 = 0, boost1 = 0, rated1 = 0, cost1 = 0,
                switchAlt = -1, turbo = false, wastegateMP = 52.5, propName = "HS6501A-0x4",
                ctTweak = 1f, cpTweak = 1f
            },
            new PropellerPreset
            {
                id = "NK12", displayName = "Kuznetsov NK-12MV",
                historicalAircraft = "Tu-95MS / An-22",
                description = "The most powerful turboprop built, driving 5.6 m 2x4 contra-rotating props.",
                techRequired = "highSpeedFlight",
                architecture = EngineArchitecture.Turboprop, subStyleIndex = 1, isContraRotating = true,
                cowlDiameter = 1.35f, cowlLength = 2.85f, propDiameter = 5.6f, bladeCount = 4,
                bladePlanform = BladePlanform.Scimitar, spinnerStyle = SpinnerStyle.PointedFighter, nacelleStyle = NacelleStyle.StreamlinedTankNacelle, liveryName = "Soviet VVS Metal",
                massTons = 4f, shaftPowerHP = 14795f,
                aspiration = AspirationType.NaturallyAspirated,
                displacement = 35500, compression = 6, minRPM = 2000, maxRPM = 2600, gearRatio = 0.283,
                bsfc = 6.6e-8, coolerEffic = 0, coolerMin = -200, ramAir = 1, exhaustThrust = 1,
                meredithEffect = 0.001, boost0 = 0, rated0 = 0, boost1 = 0, rated1 = 0, cost1 = 0,
                switchAlt = -1, turbo = false, wastegateMP = 52.5, propName = "4mHighAltx5"
            },
            new PropellerPreset
            {
                id = "PT6A", displayName = "P&W Canada PT6A",
                historicalAircraft = "DHC-6 Twin Otter / King Air",
                description = "Reverse-flow free-turbine turboprop with forward exhaust stacks.",
                techRequired = "highSpeedFlight",
                architecture = EngineArchitecture.Turboprop, subStyleIndex = 2, isContraRotating = false,
                cowlDiameter = 0.68f, cowlLength = 1.58f, propDiameter = 2.59f, bladeCount = 3,
                bladePlanform = BladePlanform.Elliptical, spinnerStyle = SpinnerStyle.PointedFighter, nacelleStyle = NacelleStyle.FirewallMount, liveryName = "Polished Aluminum",
                massTons = 0.22f, shaftPowerHP = 680f,
                aspiration = AspirationType.NaturallyAspirated,
                displacement = 1800, compression = 6, minRPM = 2000, maxRPM = 3000, gearRatio = 0.73,
                bsfc = 8.47e-8, coolerEffic = 0, coolerMin = -200, ramAir = 1, exhaustThrust = 0.5,
                meredithEffect = 0.001, boost0 = 0, rated0 = 0, boost1 = 0, rated1 = 0, cost1 = 0,
                switchAlt = -1, turbo = false, wastegateMP = 52.5, propName = "RotolRX5",
                ctTweak = 1f, cpTweak = 1f
            }
        };

        /// <summary>
        /// Returns the live shared list, not a copy. Adding, removing or editing entries through it
        /// changes what GetPreset and GetChooserOptions see.
        /// </summary>
        public static List<PropellerPreset> AllPresets { get { return _presets; } }

        /// <summary>
        /// Resolves a stored id to the shared preset object and returns that same instance, not a
        /// copy. It returns null for null, empty, unknown ids and CustomId.
        /// </summary>
        public static PropellerPreset GetPreset(string id)
        {
            // Exits early so null never reaches string.Equals or the switch below.
            if (string.IsNullOrEmpty(id)) return null;
            // Current ids are matched first and without regard to case, so "r2800" resolves here
            // before the legacy table is consulted.
            for (int i = 0; i < _presets.Count; i++)
                if (string.Equals(_presets[i].id, id, StringComparison.OrdinalIgnoreCase))
                    return _presets[i];
            // Legacy ids map onto the matching preset.
            switch (id)
            {
                // Legacy names are matched by C#'s case-sensitive string switch, unlike the loop
                // above. Each one recurses once with a current id, which the loop resolves
                // immediately.
                case "R2800_DoubleWasp": return GetPreset("R2800");
                case "Griffon88_Contra": return GetPreset("Griffon88");
                case "DB605AM":          return GetPreset("DB605");
                case "Allison_V3420":    return GetPreset("V3420");
                case "Wright_R1820":     return GetPreset("R1820");
                case "Wright_R3350_TC":  return GetPreset("R3350TC");
                case "PW_R4360_WaspMajor": return GetPreset("R4360");
                case "Shvetsov_ASh82FN": return GetPreset("ASh82FN");
                case "PW_PT6A":          return GetPreset("PT6A");
                // Two older ids share this case and both map to the same current preset.
                case "Allison_T56":
                case "T56_A15":          return GetPreset("T56");
                case "Kuznetsov_NK12":   return GetPreset("NK12");
            }
            // The id is neither current nor legacy; callers must handle the null.
            return null;
        }

        /// <summary>Displayable (tech-unlocked or non-career) preset labels for the chooser window, followed by the custom entry.</summary>
        public static void GetChooserOptions(bool allowPiston, bool allowTurboprop,
                                             out string[] ids, out string[] labels)
        {
            // The two lists grow in step, so ids and labels end up parallel arrays of equal
            // length.
            var idList = new List<string>();
            var labelList = new List<string>();
            for (int i = 0; i < _presets.Count; i++)
            {
                PropellerPreset p = _presets[i];
                // IsTurboprop splits presets into the two groups the caller can enable separately.
                bool isTurbo = p.IsTurboprop;
                // A preset is skipped when its group is not allowed. If both flags are false, the
                // loop adds nothing and only the custom entry is returned.
                if (isTurbo && !allowTurboprop) continue;
                if (!isTurbo && !allowPiston) continue;
                // Tech gating runs only for presets of an allowed kind. In modes that gate
                // nothing, IsTechAvailable returns true and every preset of that kind is listed.
                if (!IsTechAvailable(p.techRequired)) continue;
                idList.Add(p.id);
                labelList.Add(p.displayName);
            }
            // The custom entry is always added, and always last, whatever the filters removed. The
            // index of the final element therefore always means custom.
            idList.Add(CustomId);
            // CustomId doubles as the visible label for the custom entry.
            labelList.Add(CustomId);
            // The arrays are built from the lists at the end, so both out parameters are assigned
            // on every call.
            ids = idList.ToArray();
            labels = labelList.ToArray();
        }
    }
}
