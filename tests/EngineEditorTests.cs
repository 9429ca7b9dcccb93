using System;
using System.Collections.Generic;
using System.Linq;
using ROPlanesPlusExample;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ROPlanesPlus.Tests
{
    public class EngineEditorTests
    {
        private const string Engine = "ROPP_ProceduralPropeller";

        private static ModuleProceduralPropeller Prop(Part p) => p.FindModuleImplementing<ModuleProceduralPropeller>();

        private static Mesh MeshOf(Part p, string transform) => p.FindModelTransform(transform).GetComponent<MeshFilter>().sharedMesh;

        private static Texture2D BodyTexture(Part p) =>
            (Texture2D)p.FindModelTransform("CowlingMesh").GetComponent<Renderer>().sharedMaterial.mainTexture;

        /// <summary>Builds and starts one engine in the editor; <paramref name="setup"/> runs before OnStart.</summary>
        private static Part StartEngine(KspHost host, Action<ModuleProceduralPropeller> setup = null)
        {
            Part part = host.BuildPart(Engine);
            setup?.Invoke(Prop(part));
            host.StartParts();
            host.Frame();
            return part;
        }

        [Fact]
        public void R2800PresetEvaluatesToThrustOnAvGas()
        {
            using var host = new KspHost(true);
            var m = host.BuildPart("ROPP_ProceduralPropeller").FindModuleImplementing<ModuleProceduralPropeller>();
            m.selectedPreset = "R2800";

            PropellerPerformanceMetrics metrics = PropellerPhysicsEngine.Evaluate(m);

            Assert.True(metrics.staticThrustKn > 0f);
            Assert.Equal("AvGas", metrics.fuelResourceName);
            // A preset keeps its own figures: power, displacement, gearing, WEP, rated altitude, mass, cost.
            Assert.Equal(2100f, metrics.shaftPowerHP);
            Assert.Equal(2804.5, metrics.aje.displacement);
            Assert.Equal(2800f * 0.45f, metrics.maxPropRPM, 0.1);
            Assert.Equal(1.133f, metrics.wepMultiplier);
            Assert.Equal(7.95f, metrics.criticalAltitudeKm, 0.001);
            Assert.Equal(1.381f, metrics.dryMassTons);
            Assert.Equal(26f, metrics.partCostFunds);
        }

        // Job 1: OnStart builds meshes, nodes, mass/cost, PAW texts, ModuleEngines and the nacelle tank.
        [Theory]
        [InlineData(null, "AvGas")]
        [InlineData("LiquidFuel,IntakeAir", "LiquidFuel")]
        public void EditorStartBuildsTheEngine(string resources, string fuel)
        {
            using var host = new KspHost(true, resources?.Split(','));
            Part part = StartEngine(host, m => m.nacelleName = "Streamlined Tank Nacelle");
            ModuleProceduralPropeller m = Prop(part);
            var eng = part.FindModuleImplementing<ModuleEngines>();

            Assert.True(MeshOf(part, "CowlingMesh").vertexCount > 0);
            Assert.True(MeshOf(part, "FrontBladesMesh").vertexCount > 0);
            AttachNode top = part.FindAttachNode("top");
            Assert.NotEqual(top.originalPosition.y, top.position.y, 2);
            Assert.Equal(0.5f * m.cowlDiameter, part.srfAttachNode.position.z, 4);
            // Preset mass 1.381 t plus the streamlined nacelle (0.07 t per m of diameter x length).
            Assert.Equal(1.381f + 0.07f * m.cowlDiameter * m.cowlLength, host.PartMass(part), 4);
            Assert.Equal(26f, host.PartCost(part)); // 8 + 2100 hp x 0.0085, rounded
            Assert.Equal("P&W R-2800 Double Wasp", m.engineNameDisplay);
            Assert.StartsWith("2,100 hp (2,379 WEP) | ", m.specDisplay);
            Assert.True(eng.maxThrust > 5f);
            Assert.Equal(m.CurrentMetrics.staticThrustKn, eng.maxThrust);
            // Isp from thrust over the fuel weight flow (R-2800 bsfc 1.104e-7 kg/J at 2100 hp), flat with altitude.
            float isp = eng.atmosphereCurve.Evaluate(0f);
            Assert.Equal(eng.maxThrust * 1000f / (9.80665f * 1.104e-7f * 2100f * 745.6999f), isp, 1.0);
            Assert.Equal(isp, eng.atmosphereCurve.Evaluate(1f));
            Assert.Equal(eng.maxThrust / (isp * 9.80665f), eng.maxFuelFlow, 1e-6);
            Assert.Equal(new[] { fuel, "IntakeAir" }, eng.propellants.Select(p => p.name));
            PartResource tank = Assert.Single(part.Resources);
            Assert.Equal(fuel, tank.resourceName);
            double litres = Math.Round(0.7853982f * m.cowlDiameter * m.cowlDiameter * m.cowlLength * 0.55f * 500f);
            Assert.Equal(litres, tank.maxAmount, 1);
            Assert.Equal(tank.maxAmount, tank.amount);
        }

        // Job 2: a preset change applies the preset and rebuilds; an engine edit turns the design Custom.
        [Fact]
        public void EditorEditsApplyPresetAndTurnCustom()
        {
            using var host = new KspHost(true);
            Part part = StartEngine(host);
            ModuleProceduralPropeller m = Prop(part);
            var eng = part.FindModuleImplementing<ModuleEngines>();
            Vector3 radialCowl = MeshOf(part, "CowlingMesh").bounds.size;

            m.selectedPreset = "Merlin66";
            host.Frame(6);
            Assert.Equal("V-Inline", m.architectureName);
            Assert.Equal("RAF Camo + Sky", m.liveryName);
            Assert.Equal(1975f, m.shaftPowerHP);
            Assert.Equal("Rolls-Royce Merlin 66", m.engineNameDisplay);
            Assert.NotEqual(radialCowl.x, MeshOf(part, "CowlingMesh").bounds.size.x, 2);
            float merlinThrust = eng.maxThrust;

            m.shaftPowerHP = 1200f;
            host.Frame(6);
            Assert.Equal("Custom", m.selectedPreset);
            Assert.Equal("Custom V-12", m.engineNameDisplay);
            Assert.InRange(m.shaftPowerHP, 1190f, 1210f); // re-derived from the rounded cylinder litres
            Assert.True(eng.maxThrust < merlinThrust - 1f);
        }

        // Job 2: a turboprop is refused (reverted, with a message) in a career game without the tech.
        [Theory]
        [InlineData(false, "Radial", "R2800", 1)]
        [InlineData(true, "Turboprop", "Custom", 0)]
        public void EditorTurbopropNeedsTheTechInCareer(bool researched, string arch, string preset, int messages)
        {
            using var host = new KspHost(true);
            HighLogic.CurrentGame = new Game { Mode = Game.Modes.CAREER };
            ResearchAndDevelopment.Instance = new ResearchAndDevelopment();
            if (researched) ResearchAndDevelopment.Instance.researched.Add(PropellerPresets.TurbopropTech);
            Part part = StartEngine(host);
            ModuleProceduralPropeller m = Prop(part);

            m.architectureIndex = 2;
            host.Frame(6);

            Assert.Equal(arch, m.architectureName);
            Assert.Equal(preset, m.selectedPreset);
            Assert.Equal(messages, ScreenMessages.Posted.Count(s => s.message.Contains("Mature Supersonic")));
        }

        // Job 2: symmetry counterparts take the design; a handed pair spins mirrored across the midpoint.
        [Fact]
        public void EditorSymmetryCopiesDesignAndMirrorsHandedPair()
        {
            using var host = new KspHost(true);
            Part a = host.BuildPart(Engine), b = host.BuildPart(Engine);
            a.transform.position = new Vector3(-3f, 0f, 0f);
            b.transform.position = new Vector3(3f, 0f, 0f);
            KspHost.MakeSymmetric(a, b);
            host.StartParts();
            host.Frame();

            Prop(a).handedPair = true;
            Prop(a).selectedPreset = "DB605";
            host.Frame(6);

            Assert.Equal("DB605", Prop(b).selectedPreset);
            Assert.Equal("Luftwaffe Mottled", Prop(b).liveryName);
            Assert.Equal(MeshOf(a, "CowlingMesh").bounds.size, MeshOf(b, "CowlingMesh").bounds.size);
            Assert.True(Prop(b).handedPair);
            Assert.Equal(1 - Prop(a).propRotation, Prop(b).propRotation);

            // An edit on the engine that is not the master carries over, whichever engine checks first.
            Assert.True(b.persistentId > a.persistentId);
            int edited = 1 - Prop(b).propRotation;
            Prop(b).propRotation = edited;
            host.Frame(6);
            Assert.Equal(edited, Prop(b).propRotation);
            Assert.Equal(1 - edited, Prop(a).propRotation);
            Prop(b).handedPair = false;
            host.Frame(6);
            Assert.False(Prop(a).handedPair);
            Assert.Equal(edited, Prop(a).propRotation);
        }

        // Job 3: a livery puts its flat-colour texture on the body material.
        [Fact]
        public void LiveryPutsItsTextureOnTheBody()
        {
            using var host = new KspHost(true);
            Part part = StartEngine(host);

            Prop(part).liveryName = "Desert Camo";
            host.Frame(6);

            Assert.Equal(new Color32(110, 86, 58, 255), (Color32)BodyTexture(part).GetPixel(1, 1));
            Assert.Same(BodyTexture(part), part.FindModelTransform("FrontBladesMesh").GetComponent<Renderer>().sharedMaterial.mainTexture);
            Assert.Equal("R2800", Prop(part).selectedPreset); // cosmetic changes keep the preset
        }

        // Job 3: "Custom Paint" recolours the paint kit's zones with the cowl, nose and spinner colours.
        [Fact]
        public void CustomPaintRecoloursThePaintKit()
        {
            using var host = new KspHost(true);
            Part part = StartEngine(host);
            ModuleProceduralPropeller m = Prop(part);

            m.liveryName = "Custom Paint";
            m.paintCowl = "#112233";
            m.paintNose = "445566";
            m.paintSpinner = "778899";
            m.paintFinish = 2;
            host.Frame(6);

            Texture2D tex = BodyTexture(part);
            var colours = new HashSet<Color32>();
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                    colours.Add(tex.GetPixel(x, y));
            // Painted zones carry the gloss finish (215) as alpha; unpainted kit pixels keep the base.
            Assert.Equal(new HashSet<Color32>
            {
                new Color32(0x11, 0x22, 0x33, 215), new Color32(0x44, 0x55, 0x66, 215),
                new Color32(0x77, 0x88, 0x99, 215), new Color32(200, 200, 200, 255),
            }, colours);
        }

        // Custom designs are clamped on rebuild: litres 0.8-5 L, piston-speed RPM cap, 6000 hp corridor,
        // critical altitude 0.5-12 km; turboprops fixed at 2600 RPM inside their family's power range.
        [Theory]
        [InlineData("Radial", "A", "1-Stage 2-Speed", 20000f, 3861f, 5f, 2600f)]
        [InlineData("Radial", "A", "1-Stage 2-Speed", 50f, 665f, 0.8f, 2800f)]
        [InlineData("Radial", "C", "2-Stage Intercooled", 20000f, 6003f, 4.26f, 2600f)]
        [InlineData("Turboprop", "A", "1-Stage 2-Speed", 20000f, 8000f, 0f, 2600f)]
        [InlineData("Turboprop", "C", "1-Stage 2-Speed", 100f, 300f, 0f, 2600f)]
        public void CustomDesignIsClampedToEngineLimits(string arch, string sub, string asp, float hp,
            float wantHP, float wantLitres, float wantRpm)
        {
            using var host = new KspHost(true);
            Part part = StartEngine(host, m =>
            {
                m.selectedPreset = "Custom";
                m.architectureName = arch;
                m.subStyleName = sub;
                m.aspirationName = asp;
                m.shaftPowerHP = hp;
                m.criticalAltitudeKm = 20f;
            });
            ModuleProceduralPropeller m = Prop(part);

            Assert.Equal(wantHP, m.shaftPowerHP, 0);
            Assert.Equal(wantLitres, m.cylinderLitres, 3);
            Assert.Equal(wantRpm, m.maxEngineRPM);
            Assert.Equal(12f, m.criticalAltitudeKm);
        }

        // Crossing piston <-> turboprop scales power by 2.5; the turboprop class follows the power.
        [Theory]
        [InlineData("Radial", 2000f, 2, 5000f, "A", 2600f)]
        [InlineData("Radial", 3200f, 2, 8000f, "B", 2600f)]
        [InlineData("V-Inline", 400f, 2, 1000f, "C", 2600f)]
        [InlineData("Turboprop", 5000f, 1, 2000f, "A", 2700f)]
        public void ChangeArchitectureScalesPower(string from, float hp, int to, float wantHP, string wantSub, float wantRpm)
        {
            using var host = new KspHost(true);
            ModuleProceduralPropeller m = Prop(host.BuildPart(Engine));
            m.architectureName = from;
            m.subStyleName = "B";
            m.shaftPowerHP = hp;

            m.ChangeArchitecture(to);

            Assert.Equal(PropellerPresets.ArchitectureOptions[to], m.architectureName);
            Assert.Equal(wantHP, m.shaftPowerHP, 1);
            Assert.Equal(wantSub, m.subStyleName);
            Assert.Equal(wantRpm, m.maxEngineRPM);
            Assert.Equal("Custom", m.selectedPreset);
        }

        // With a preset displacement, freezing first derives the boost so the litres match the engine.
        [Fact]
        public void FreezeDisplacementDerivesBoostFromPresetDisplacement()
        {
            using var host = new KspHost(true);
            ModuleProceduralPropeller m = Prop(StartEngine(host, p => p.selectedPreset = "Merlin66"));

            m.FreezeDisplacement();

            Assert.Equal(77f, m.boostInHg); // 1975 hp / (5.2e-6 x 3000 rpm x 1647 cu in), to half an inHg
            Assert.Equal(1647f / 61.0237f / 12f, m.cylinderLitres, 2);
        }

        // The nacelle tank follows the fuel kind and the nacelle size, and goes with the nacelle.
        [Fact]
        public void NacelleTankFollowsFuelAndNacelle()
        {
            using var host = new KspHost(true);
            Part part = StartEngine(host, p => p.nacelleName = "Streamlined Tank Nacelle");
            ModuleProceduralPropeller m = Prop(part);

            m.architectureName = "Turboprop";
            host.Frame(6);
            Assert.Equal("Kerosene", Assert.Single(part.Resources).resourceName);

            part.Resources["Kerosene"].amount = 10.0;
            m.nacelleName = "Short Wing Nacelle";
            host.Frame(6);
            PartResource tank = Assert.Single(part.Resources);
            Assert.Equal(Math.Round(0.7853982f * m.cowlDiameter * m.cowlDiameter * m.cowlLength * 0.25f * 350f), tank.maxAmount, 1);
            Assert.Equal(tank.maxAmount, tank.amount); // the editor refills a resized tank

            m.nacelleName = "Firewall Mount";
            host.Frame(6);
            Assert.Empty(part.Resources);
        }
    }
}
